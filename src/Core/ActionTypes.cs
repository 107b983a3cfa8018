/*
 * Defines the closed vocabularies of action types, risk levels and presets as lowercase string
 * constants, plus the parsed catalogue model they appear in. A Catalog holds categories and items,
 * and each CatalogItem lists ActionDef entries. ActionDef carries the fields of every action type
 * at once, and its Type chooses which of them Key and Describe read. Matching Type against the
 * constants is ordinal and case-sensitive, while item ids and preset names are compared
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// The closed set of things WindowsPrivacy can do to a Windows machine.
    /// </summary>
    public static class ActionTypes
    {
        public const string Registry   = "registry";
        public const string Service    = "service";
        public const string Task       = "task";
        public const string Hosts      = "hosts";
        public const string Firewall   = "firewall";
        public const string Appx       = "appx";
        public const string Feature    = "feature";   // optional Windows feature / capability
        public const string AppLocker  = "applocker";

        /// <summary>
        /// Lists all eight action types in declaration order; a Type outside this list still gets a
        /// key and a description through the default branches of Key and Describe.
        /// </summary>
        public static readonly string[] All = { Registry, Service, Task, Hosts, Firewall, Appx, Feature, AppLocker };
    }

    /// <summary>One action of a catalogue item.</summary>
    public class ActionDef
    {
        public string Type { get; set; }
        public string Os { get; set; }
        public int MinBuild { get; set; }
        public int MaxBuild { get; set; }
        public string Since { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public object Value { get; set; }
        public object Default { get; set; }
        public string Start { get; set; }
        public bool Stop { get; set; }
        public List<string> Domains { get; set; }
        public string Service { get; set; }
        public string Program { get; set; }
        public List<string> LegacyNames { get; set; }
        public string Package { get; set; }
        public string Publisher { get; set; }

        /// <summary>Identifies what the action targets, e.g. "svc:DiagTrack".</summary>
        public string Key
        {
            get
            {
                // Each type reads its own identifying field: registry joins Path and Name, task
                // uses Path, appx and AppLocker use Package, and the rest use Name. Example: Path
                // "HKLM\X" with Name "Y" gives "reg:HKLM\X\Y". Every hosts action yields the same
                // key "hosts". Null fields concatenate as empty, so "svc:" is possible.
                switch (Type)
                {
                    case ActionTypes.Registry:  return "reg:" + Path + "\\" + Name;
                    case ActionTypes.Service:   return "svc:" + Name;
                    case ActionTypes.Task:      return "task:" + Path;
                    case ActionTypes.Hosts:     return "hosts";
                    case ActionTypes.Firewall:  return "fw:" + Name;
                    case ActionTypes.Appx:      return "appx:" + Package;
                    case ActionTypes.Feature:   return "feature:" + Name;
                    case ActionTypes.AppLocker: return "applocker:" + Package;
                    // Unknown or differently cased types fall here, e.g. Type "Custom" with Name
                    // "Z" gives "Custom:Z".
                    default:                    return Type + ":" + Name;
                }
            }
        }

        /// <summary>One readable line describing the action.</summary>
        public string Describe()
        {
            switch (Type)
            {
                case ActionTypes.Registry:
                    // The invariant culture keeps numbers culture-neutral, e.g. 1.5 prints as
                    // "1.5" rather than "1,5"; a null Value prints as nothing.
                    return Path + "\\" + Name + " = " + Convert.ToString(Value, CultureInfo.InvariantCulture);
                case ActionTypes.Service:
                    // Start is printed as stored; Stop is not shown.
                    return "Service " + Name + " → " + Start;
                case ActionTypes.Task:
                    return "Task " + Path + " → Disabled";
                case ActionTypes.Hosts:
                    // A null Domains list counts as zero domains.
                    return "hosts: " + (Domains?.Count ?? 0) + " domains";
                case ActionTypes.Firewall:
                    return "Firewall: " + Name;
                case ActionTypes.Appx:
                    return "App " + Package;
                case ActionTypes.Feature:
                    return "Feature " + Name + " → Disabled";
                case ActionTypes.AppLocker:
                    return "AppLocker: block " + Package;
                default:
                    // Unknown types describe themselves by the bare type string.
                    return Type;
            }
        }
    }

    /// <summary>
    /// The three risk levels of a catalogue item.
    /// </summary>
    public static class Risk
    {
        public const string Safe         = "safe";
        public const string Limits       = "limits";
        public const string Irreversible = "irreversible";
        /// <summary>
        /// Lists the three levels from Safe to Irreversible; CatalogItem.Risk defaults to Safe.
        /// </summary>
        public static readonly string[] All = { Safe, Limits, Irreversible };
    }

    /// <summary>
    /// The three scope choices Basic / Recommended / Maximum.
    /// </summary>
    public static class Presets
    {
        public const string Basic       = "basic";
        public const string Recommended = "recommended";
        public const string Maximum     = "maximum";
        public static readonly string[] All = { Basic, Recommended, Maximum };
    }

    /// <summary>
    /// A parsed catalogue: its categories and items.
    /// </summary>
    public class Catalog
    {
        public string Version { get; set; }
        /// <summary>
        /// Both lists start empty, so a new Catalog can be searched without null checks.
        /// </summary>
        public List<CatalogCategory> Categories { get; set; } = new List<CatalogCategory>();
        public List<CatalogItem> Items { get; set; } = new List<CatalogItem>();

        public CatalogItem Find(string id)
        {
            // Returns the first item whose id matches ignoring case, or null when none does or
            // Items is empty.
            return Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class CatalogCategory
    {
        public string Id { get; set; }
        public LocalizedText Name { get; set; } = new LocalizedText();
    }

    public class CatalogItem
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public LocalizedText Name { get; set; } = new LocalizedText();
        public LocalizedText Desc { get; set; } = new LocalizedText();
        /// <summary>
        /// Unlike Name and Desc, Breaks starts null and so may be absent from an item.
        /// </summary>
        public LocalizedText Breaks { get; set; }
        /// <summary>
        /// The presets (basic|recommended|maximum) this item belongs to.
        /// </summary>
        public List<string> Presets { get; set; } = new List<string>();
        /// <summary>
        /// Items default to the Safe risk level until the catalogue sets one.
        /// </summary>
        public string Risk { get; set; } = WindowsPrivacy.Core.Risk.Safe;
        public List<ActionDef> Actions { get; set; } = new List<ActionDef>();
        public string Os { get; set; }
        public int MinBuild { get; set; }
        public int MaxBuild { get; set; }
        public CatalogOsNote OsNote { get; set; }
        /// <summary>
        /// Editor presentation flags.
        /// </summary>
        public bool BreaksHidden { get; set; }
        public bool Expert { get; set; }
        public bool Cleanup { get; set; }
        public LocalizedText EditionNote { get; set; }
        public List<string> EditionsFull { get; set; }
        /// <summary>
        /// Shortened card text.
        /// </summary>
        public LocalizedText BreaksShort { get; set; }
        /// <summary>
        /// Shortened user-notice text.
        /// </summary>
        public LocalizedText NoticeShort { get; set; }

        /// <summary>True when this entry belongs to the named preset (basic|recommended|maximum).</summary>
        public bool InPreset(string preset)
        {
            // A null Presets list means no preset; names match ignoring case, so "Basic" finds
            // "basic".
            return Presets != null && Presets.Contains(preset, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A note shown for a specific OS.
    /// </summary>
    public class CatalogOsNote
    {
        public string Os { get; set; }
        public LocalizedText Text { get; set; }
    }
}
