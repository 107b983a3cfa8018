using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    /// <summary>What the machine scan found: findings to show and the tools' services/drivers.</summary>
    public class EnvironmentFindings
    {
        public List<Finding> Findings { get; } = new List<Finding>();
        public List<Interference> Interference { get; } = new List<Interference>();
    }

    /// <summary>A service or driver of a tuning tool that works against the settings.</summary>
    public class Interference
    {
        public string Name { get; set; }
        /// <summary>"service" or "driver".</summary>
        public string Kind { get; set; }
        public string Tool { get; set; }
        /// <summary>Its program file no longer exists: the tool was removed and this is left behind.</summary>
        public bool Leftover { get; set; }
    }

    /// <summary>Scans the machine for software and management that set privacy settings back.</summary>
    public static class EnvironmentScan
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        // Tuning/"optimizer" tools whose maintenance turns privacy settings back on, by service/driver name.
        private static readonly KeyValuePair<string, Regex>[] Tools =
        {
            Tool("IObit Advanced SystemCare", @"^AdvancedSystemCareService\d*$"),
            Tool("IObit Uninstaller", @"^IObitUnSvr$"),
            Tool("CCleaner", @"^CCleanerPerformanceOptimizerService$"),
            Tool("TuneUp Utilities", @"^TuneUp\.UtilitiesSvc$"),
            Tool("Reimage Repair", @"^ReimageRealTimeProtector$"),
        };

        private static KeyValuePair<string, Regex> Tool(string name, string pattern)
        {
            return new KeyValuePair<string, Regex>(name, new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        }

        public static EnvironmentFindings Scan(SystemInfo sys)
        {
            var env = new EnvironmentFindings();
            using (var hklm = RegistryPath.OpenBase(RegistryHive.LocalMachine))
            using (var services = hklm.OpenSubKey(ServicesKey, false))
            {
                foreach (string name in services?.GetSubKeyNames() ?? new string[0])
                {
                    var tool = Tools.FirstOrDefault(t => t.Value.IsMatch(name));
                    if (tool.Key == null) continue;
                    using (var k = services.OpenSubKey(name, false))
                    {
                        if (k == null) continue;
                        // Type 1/2/4/8 are kernel, file system and adapter drivers; 0x10 and up are services.
                        bool driver = k.GetValue("Type") is int type && (type & 0x0F) != 0;
                        string image = k.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        env.Interference.Add(new Interference
                        {
                            Name = name, Kind = driver ? "driver" : "service", Tool = tool.Key,
                            Leftover = !string.IsNullOrWhiteSpace(image) && !File.Exists(ImageFile(image))
                        });
                    }
                }
            }

            foreach (var g in env.Interference.GroupBy(i => i.Tool))
            {
                var present = g.Where(i => !i.Leftover).ToList();
                if (present.Count > 0)
                    // A running tool sets settings back: the simple window shows it as a note.
                    env.Findings.Add(new Finding { Severity = FindingSeverity.Problem,
                        Text = L.F("env.tool", g.Key, string.Join(", ", present.Select(Describe))) });
                var gone = g.Where(i => i.Leftover).ToList();
                if (gone.Count > 0)
                    env.Findings.Add(new Finding
                    {
                        Severity = FindingSeverity.Warning,
                        Text = L.F("env.leftover", g.Key, string.Join(", ", gone.Select(Describe))),
                        FixLabel = L.T("env.leftoverFix"),
                        LeftoverNames = gone.Select(i => i.Name).ToList()
                    });
            }
            if (sys.PartOfDomain)
                env.Findings.Add(new Finding { Severity = FindingSeverity.Warning, Text = L.T("env.domain") });
            if (sys.MdmEnrolled)
                env.Findings.Add(new Finding { Severity = FindingSeverity.Warning, Text = L.T("env.mdm") });
            return env;
        }

        private static string Describe(Interference i)
        {
            return L.F(i.Kind == "driver" ? "env.driver" : "env.service", i.Name);
        }

        /// <summary>The program file an ImagePath names: quoted or up to its .exe/.sys, with the
        /// kernel forms \??\ and \SystemRoot\ and paths relative to the Windows folder resolved.</summary>
        internal static string ImageFile(string imagePath)
        {
            string p = System.Environment.ExpandEnvironmentVariables(imagePath.Trim());
            if (p.StartsWith("\""))
            {
                int end = p.IndexOf('"', 1);
                p = end > 0 ? p.Substring(1, end - 1) : p.Trim('"');
            }
            else
            {
                var m = Regex.Match(p, @"^.*?\.(exe|sys)(?=\s|$)", RegexOptions.IgnoreCase);
                if (m.Success) p = m.Value;
            }
            string windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            if (p.StartsWith(@"\??\")) p = p.Substring(4);
            else if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(windows, p.Substring(12));
            else if (!Path.IsPathRooted(p)) p = Path.Combine(windows, p);
            return p;
        }
    }
}
