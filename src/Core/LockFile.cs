using System;
using System.IO;
using System.Threading;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// A lock between processes of the program: whoever holds the lock file open with no sharing
    /// owns it. The file stays; only the open handle counts, so a crashed holder frees it.
    /// </summary>
    public static class LockFile
    {
        /// <summary>The held lock, or null when another process kept it past <paramref name="timeout"/>.</summary>
        public static IDisposable TryAcquire(string path, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    // FileShare.None makes any other open fail with IOException while this stream
                    // lives; disposing it releases the lock.
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (DateTime.UtcNow < until)
                {
                    // Retries every 50 ms until the deadline; a zero timeout gets one try.
                    Thread.Sleep(50);
                }
                catch (IOException)
                {
                    return null;
                }
            }
        }
    }
}
