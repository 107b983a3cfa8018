using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Warning shares Warn's value, so either name logs the same level.
    /// </summary>
    public enum LogLevel
    {
        Detail,
        Info,
        Ok,
        Warn,
        Error,
        // SimpleWindow's name for the warning level.
        Warning = Warn
    }

    /// <summary>
    /// The run log: one dated file per day in the log folder, and <see cref="Line"/> for whoever
    /// shows the lines (the CLI prints them, the expert window lists them with its own time).
    /// Both windows log from worker threads, so writing is serialised.
    /// </summary>
    public class Logger
    {
        private readonly object _gate = new object();
        private readonly string _file;

        /// <summary>Raised with the bare text of every line.</summary>
        public event Action<LogLevel, string> Line;

        // logDir is null when the data folder was refused: then nothing goes to disk.
        public Logger(string logDir)
        {
            // Null or empty folder: _file stays null and Write only raises Line.
            if (string.IsNullOrEmpty(logDir)) return;
            try
            {
                // A folder that can't be created also leaves _file null: lines still reach Line,
                // none reach disk.
                Directory.CreateDirectory(logDir);
                // The date is taken once, here, so a run past midnight keeps writing to the file
                // of the day it started. Invariant culture keeps the name in yyyy-MM-dd digits
                // under any user culture.
                _file = Path.Combine(logDir, "log_" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt");
            }
            catch (Exception) { _file = null; }
        }

        public void Detail(string text) { Write(LogLevel.Detail, text); }
        public void Info(string text) { Write(LogLevel.Info, text); }
        public void Ok(string text) { Write(LogLevel.Ok, text); }
        public void Warn(string text) { Write(LogLevel.Warn, text); }
        public void Error(string text) { Write(LogLevel.Error, text); }

        public void Write(LogLevel level, string text)
        {
            lock (_gate)
            {
                if (_file != null)
                {
                    // A log that can't be written must never stop the work it records.
                    try
                    {
                        // PadRight(6) keeps the text column aligned: DETAIL fills all 6 places,
                        // and WARN becomes "WARN  ".
                        File.AppendAllText(_file, DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                            + " " + level.ToString().ToUpperInvariant().PadRight(6) + " " + text + Environment.NewLine, Encoding.UTF8);
                    }
                    catch (Exception) { }
                }
            }
            // Raised outside the lock, so a slow handler does not hold up other writers; raised
            // even when nothing reaches disk.
            Line?.Invoke(level, text);
        }
    }
}
