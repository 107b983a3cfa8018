using System;
using System.Collections.Generic;

namespace WindowsPrivacy
{
    /// <summary>
    /// The command line: one command (/check, --apply, or the bare word first), options with a value
    /// (/lang cs) and flags (/verbose). Names are written with /, -- or - and compared case-insensitively.
    /// Windows has already split and unquoted the tokens.
    /// </summary>
    public class Args
    {
        /// <summary>
        /// "help" and "?" are both commands and flags. They work as the first word and also as an
        /// extra switch next to another command.
        /// </summary>
        static readonly HashSet<string> Commands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "check", "apply", "revert", "list", "validate", "about", "removeleftover", "watch", "help", "?"
        };

        // removeleftover is a command and carries its list of names as its value.
        static readonly HashSet<string> Valued = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mode", "lang", "targetsid", "report", "removeleftover", "profile", "preset", "selection",
            "uishot", "uiitem", "uiwidth", "uiheight", "uidialog", "uitheme", "ui", "only", "simpleaction"
        };

        static readonly HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "help", "?", "verbose", "norestorepoint", "all", "langchosen"
        };

        readonly Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The command word in lower case, null when none was given.</summary>
        public string Command { get; private set; }

        /// <summary>A command was given: run the console side instead of the window.</summary>
        public bool IsCli { get { return Command != null; } }

        /// <summary>The arguments that were not understood.</summary>
        public List<string> Errors { get; } = new List<string>();

        public Args(string[] args)
        {
            args = args ?? new string[0];
            for (int i = 0; i < args.Length; i++)
            {
                string token = args[i] ?? "";
                string name = NameOf(token);
                // the bare command word is accepted as the first token (`check /all`)
                if (name == null && i == 0 && Commands.Contains(token)) name = token.ToLowerInvariant();
                if (name == null || !(Commands.Contains(name) || Valued.Contains(name) || Flags.Contains(name)))
                {
                    Errors.Add(token);
                    continue;
                }

                if (Commands.Contains(name))
                {
                    // The first command wins.
                    if (Command == null) Command = name;
                    else if (!Flags.Contains(name)) Errors.Add(token);   // a second command; /help next to one is a flag
                }

                string value = null;
                if (Valued.Contains(name))
                {
                    // an option word is never the value of the one before it ("/targetsid /lang cs")
                    if (i + 1 >= args.Length || NameOf(args[i + 1] ?? "") != null)
                    {
                        Errors.Add(token);
                        continue;
                    }
                    // The value may be an empty string but never null, so Has is true and Get
                    // returns "".
                    value = args[++i] ?? "";
                }
                // Commands and flags store null. A repeated option keeps its last value, and
                // removeleftover's names are read back through Get.
                _options[name] = value;
            }
        }

        /// <summary>The option's value, or null when it is absent.</summary>
        public string Get(string name)
        {
            return name != null && _options.TryGetValue(name, out string v) ? v : null;
        }

        /// <summary>True when the option or flag was given.</summary>
        public bool Has(string name)
        {
            return name != null && _options.ContainsKey(name);
        }

        // "/lang", "--lang", "-lang" → "lang"; null for anything that is not an option word
        // (values such as "C:\x.json", "S-1-5-21-…", "apply:basic" or "-1").
        static string NameOf(string token)
        {
            string rest = token.StartsWith("--", StringComparison.Ordinal) ? token.Substring(2)
                : token.StartsWith("/", StringComparison.Ordinal) || token.StartsWith("-", StringComparison.Ordinal) ? token.Substring(1)
                : null;
            // Examples: "-1" gives rest "1", which is not a letter, so null. "--" gives an empty
            // rest, so null. "/?" gives "?". "C:\x.json" has no prefix and is null.
            if (string.IsNullOrEmpty(rest) || !(char.IsLetter(rest[0]) || rest == "?")) return null;
            return rest.ToLowerInvariant();
        }
    }
}
