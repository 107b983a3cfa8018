using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WindowsPrivacy.Core
{
    public class PsResult
    {
        public int ExitCode;
        public string Out = "";
        public string Err = "";
        public bool TimedOut;
        /// <summary>
        /// Ok needs both a zero exit code and no timeout; a killed child reports -1 and is never
        /// Ok.
        /// </summary>
        public bool Ok { get { return ExitCode == 0 && !TimedOut; } }
    }

    /// <summary>
    /// Runs PowerShell code without passing it as a command line argument.
    ///
    /// The script is written to the child's STDIN as UTF-8. With "-Command -" powershell.exe reads
    /// stdin to the end, runs it, and exits.
    /// </summary>
    public static class PowerShellRunner
    {
        public static string ExePath
        {
            // An absolute path under the system directory, so no powershell.exe found earlier on
            // the search path is started.
            get { return Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"); }
        }

        // "-Command -": the script arrives on stdin.
        public static ProcessStartInfo BuildStartInfo()
        {
            return new ProcessStartInfo(
                ExePath, "-NoProfile -NonInteractive -Command -")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }

        // Put in front of every script written to the child's stdin.
        private const string Prefix = "$ProgressPreference='SilentlyContinue';" +
            "[Console]::OutputEncoding=[System.Text.Encoding]::UTF8;";
        /// <summary>
        /// Incremented with Interlocked after every start and read through Volatile, so any thread
        /// sees the current total.
        /// </summary>
        private static int _started;

        /// <summary>Total number of scripts handed to a PowerShell process.</summary>
        public static int StartedCount { get { return Volatile.Read(ref _started); } }

        public static byte[] BuildInput(string script)
        {
            if (script == null) throw new ArgumentNullException("script");
            // Only ASCII is accepted, so the child's code page cannot change what is read.
            foreach (char c in script)
                if (c > 127) throw new ArgumentException("PowerShell script must be ASCII (non-ASCII character U+" + ((int)c).ToString("X4") + ")", "script");
            // Bare LF is normalised without doubling existing CRLF: "a\r\nb\nc" becomes
            // "a\r\nb\r\nc". The trailing blank line ends the last statement before EOF.
            string text = "\r\n" + Prefix + "\r\n"
                + script.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n\r\n";
            // No BOM, CRLF throughout.
            return new UTF8Encoding(false).GetBytes(text);
        }

        /// <summary>
        /// Runs a script, writing it to stdin. A child that has not exited within the timeout is
        /// killed and reported as timed out.
        /// </summary>
        public static PsResult Run(string script, int timeoutMs = 180000)
        {
            byte[] input = BuildInput(script);
            ProcessStartInfo psi = BuildStartInfo();

            var result = new PsResult();
            var sbOut = new StringBuilder();
            var sbErr = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // Data is null once a stream ends. The lock is needed because these run on pool
                // threads while the results are read at the end.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sbOut) sbOut.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sbErr) sbErr.AppendLine(e.Data); };

                p.Start();
                Interlocked.Increment(ref _started);
                // Reading starts before any input is written, so a child filling its output pipe
                // cannot stall the write.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                try
                {
                    Stream sIn = p.StandardInput.BaseStream;
                    sIn.Write(input, 0, input.Length);
                    sIn.Flush();
                    // EOF is what powershell.exe is waiting for before it runs anything.
                    p.StandardInput.Close();
                }
                catch (IOException) { /* child exited early; the wait below reports it */ }

                if (!p.WaitForExit(timeoutMs))
                {
                    result.TimedOut = true;
                    // The child may exit between the wait and the kill; that failure is ignored.
                    try { p.Kill(); } catch { }
                }
                else
                {
                    // The asynchronous read loops can still be appending after exit.
                    Task.Run(() => { try { p.WaitForExit(); } catch (Exception) { } }).Wait(15000);
                }
                // ExitCode is not read after a kill, when the process may not have exited yet; -1
                // marks the timeout.
                result.ExitCode = result.TimedOut ? -1 : p.ExitCode;
                lock (sbOut) { result.Out = sbOut.ToString(); }
                lock (sbErr) { result.Err = sbErr.ToString(); }
            }
            return result;
        }

        // Quote a value as a PowerShell single-quoted string, doubling embedded quotes.
        public static string Q(string s)
        {
            // Null becomes ''. Example: it's becomes 'it''s'.
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }
    }
}
