using System;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Threading;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Replace a whole file so no reader and no crash ever sees it half-written: the write goes to a
    /// sibling .tmp on the SAME volume (File.Replace refuses across volumes) and only a finished
    /// file ever takes the destination's name.
    /// </summary>
    public static class AtomicFile
    {
        public static void WriteText(string path, string text)
        {
            WriteBytes(path, new UTF8Encoding(false).GetBytes(text ?? ""), null);
        }

        /// <summary>
        /// The file is created already carrying <paramref name="security"/>. With a security
        /// descriptor an existing destination is refused.
        /// </summary>
        public static void WriteText(string path, string text, FileSecurity security)
        {
            WriteBytes(path, new UTF8Encoding(false).GetBytes(text ?? ""), security);
        }

        public static void WriteBytes(string path, byte[] bytes, FileSecurity security = null)
        {
            // With a security descriptor an existing destination is refused before any temporary
            // file is made.
            if (security != null && File.Exists(path))
                throw new IOException(path + ": exists");

            // The random 8-hex suffix keeps concurrent writers apart. CreateNew fails rather than
            // overwrite a leftover file.
            string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                using (var fs = security == null
                    ? new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)
                    : new FileStream(tmp, FileMode.CreateNew,
                        FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
                        | FileSystemRights.WriteAttributes | FileSystemRights.Synchronize, FileShare.None, 4096,
                        FileOptions.WriteThrough, security))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flushing to disk before the swap means a crash can never leave the
                    // destination name on unwritten data.
                    fs.Flush(true);
                }
                // A reader holding the destination open makes the swap fail briefly: retry a few times.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        // Move never overwrites, so a file created with a descriptor never takes
                        // an existing destination's place.
                        if (security != null) File.Move(tmp, path);
                        else if (File.Exists(path)) File.Replace(tmp, path, null);
                        else File.Move(tmp, path);
                        break;
                    }
                    catch (IOException) when (i < 9 && (security == null || !File.Exists(path)))
                    {
                        Thread.Sleep(30 + 20 * i);
                    }
                    catch (UnauthorizedAccessException) when (i < 9) { Thread.Sleep(30 + 20 * i); }
                }
            }
            catch
            {
                // The temporary file is removed on any failure. A delete error is swallowed so the
                // original exception surfaces.
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }
    }
}
