/*
 * Entry point: parses the command line, settles the language and data folder, then either hands
 * control to the command-line runner or starts the WPF interface. The GUI path loads the embedded
 * catalog, collects system information, sets up the theme and an unhandled-exception handler, and
 * builds a session. It then opens a screenshot dialog, the advanced window or the simple window.
 * After the window closes, it removes a temporary selection file if one was passed and matches the
 * expected location and name. The process exit code comes from the command-line runner, the dialog
 * runner, an early error (2) or the application run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using Microsoft.Win32;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    public static class Program
    {
        /// <summary>
        /// WPF windows and dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var cliArgs = new Args(args);
            // This is set from whether uishot or uidialog was passed, before the language is
            // resolved on the next lines.
            L.AllowPseudo = cliArgs.Has("uishot") || cliArgs.Has("uidialog");

            string chosenLang = L.Resolve(cliArgs.Get("lang"));
            // A null result leaves the current language unchanged.
            if (chosenLang != null) L.Lang = chosenLang;

            DataFolder.Prepare(SystemInfo.IsElevated());
            RunningFile.CleanStartCopies();

            // Command-line mode returns here, before any catalog, theme or window work is done.
            if (cliArgs.IsCli)
                return Cli.Run(cliArgs);

            if (cliArgs.Errors.Count > 0)
            {
                // Parse errors end the GUI start with code 2 only when UsageError returns true;
                // otherwise start-up continues.
                if (Cli.UsageError(cliArgs)) return 2;
            }

            Catalog catalog;
            // A catalog that fails to load stops the GUI with the same exit code 2 as a usage
            // error, after showing the exception message.
            try { catalog = CatalogLoader.LoadEmbedded(); }
            catch (Exception ex)
            {
                MessageBox.Show("Catalog error: " + ex.Message, "SystemUtils Privacy Protector", MessageBoxButton.OK, MessageBoxImage.Error);
                return 2;
            }

            var sys = SystemInfo.Collect(cliArgs.Get("targetsid"));

            // Software rendering is forced process-wide only when this variable equals "software"
            // in any letter case; it is set before any window exists.
            if (string.Equals(Environment.GetEnvironmentVariable("SYSTEMUTILS_RENDER"), "software", StringComparison.OrdinalIgnoreCase))
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            var app = new App();
            app.InitializeComponent();

            var themeArg = cliArgs.Get("uitheme");
            string switchTo = null;
            // The theme argument may take the form "start>later", for example "dark>light", which
            // gives themeArg "dark" and switchTo "light"; only the first '>' splits.
            if (themeArg != null && themeArg.Contains(">"))
            {
                switchTo = themeArg.Substring(themeArg.IndexOf('>') + 1);
                themeArg = themeArg.Substring(0, themeArg.IndexOf('>'));
            }
            ThemeManager.Initialize(sys, themeArg);
            UiLanguage.Apply();
            // The delayed switch runs only if the text after '>' parses as a theme choice; the
            // timer stops itself on its first tick, so Force runs once.
            if (ThemeChoice.Parse(switchTo).HasValue)
            {
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                t.Tick += (s, e) => { t.Stop(); ThemeManager.Force(switchTo); };
                t.Start();
            }

            app.DispatcherUnhandledException += (s, e) =>
            {
                // A failure while logging is swallowed, so the message box still appears; Handled
                // keeps the application running after the error.
                try { new Logger(DataFolder.LogDir(sys.IsAdmin)).Error(e.Exception.ToString()); } catch { }
                MessageBox.Show(L.F("diag.generic", e.Exception.Message) + "\n\n" + DataFolder.LogDir(sys.IsAdmin),
                    "SystemUtils Privacy Protector", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };

            var session = AppSession.Create(catalog, sys, cliArgs.Get("lang"), cliArgs.Has("langchosen"));
            UiLanguage.Apply();
            var opts = new GuiOptions
            {
                SelectionFile = cliArgs.Get("selection"),
                TargetSid = cliArgs.Get("targetsid"),
                Lang = cliArgs.Get("lang"),
                ShotPath = cliArgs.Get("uishot"),
                ShotItem = cliArgs.Get("uiitem"),
                SimpleAction = cliArgs.Get("simpleaction")
            };
            // Non-numeric or non-positive sizes leave ShotWidth and ShotHeight unset.
            if (int.TryParse(cliArgs.Get("uiwidth"), out int w) && w > 0) opts.ShotWidth = w;
            if (int.TryParse(cliArgs.Get("uiheight"), out int h) && h > 0) opts.ShotHeight = h;

            // uidialog takes effect only together with a uishot path, and returns before any
            // normal window is created.
            if (cliArgs.Has("uidialog") && !string.IsNullOrEmpty(opts.ShotPath))
                return DevShots.Run(app, session, cliArgs.Get("uidialog"), opts.ShotPath);

            // A comma list such as "a, b,zz" is trimmed and filtered against the catalog; if zz is
            // unknown, the result is [a, b].
            var only = (cliArgs.Get("only") ?? "").Split(new[] { ',' })
                .Select(x => x.Trim()).Where(x => catalog.Find(x) != null).ToList();
            if (only.Count > 0)
            {
                opts.OnlyIds = only;
                opts.OnlyProblems = true;
            }

            string front = (cliArgs.Get("ui") ?? "").ToLowerInvariant();
            // "expert" is an alias for "advanced"; a missing or different value opens the simple
            // window.
            if (front == "expert") front = "advanced";
            Window window = front == "advanced"
                ? (Window)new MainWindow(session, opts)
                : new SimpleWindow(session, opts);

            // Blocks until the application shuts down.
            int exit = app.Run(window);

            var selFile = cliArgs.Get("selection");
            try
            {
                if (!string.IsNullOrEmpty(selFile))
                {
                    string full = Path.GetFullPath(selFile);
                    string temp = Path.GetFullPath(Path.GetTempPath());
                    // Only a file inside the temp folder whose name starts with the expected
                    // prefix is deleted; any other path is left alone, and errors are ignored so
                    // the exit code is still returned.
                    if (full.StartsWith(temp, StringComparison.OrdinalIgnoreCase) &&
                        Path.GetFileName(full).StartsWith("AlriNor_PrivacyProtector_selection_", StringComparison.OrdinalIgnoreCase))
                        File.Delete(full);
                }
            }
            catch { }
            return exit;
        }
    }
}
