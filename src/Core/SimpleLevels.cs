using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsPrivacy.Core
{
    /// <summary>Stav jedné úrovně podle registru: co z ní je hotovo, co chybí, co je odlišné.</summary>
    public class LevelStatus
    {
        public string Level { get; set; }
        // Sedí celá úroveň.
        public bool IsFullyApplied { get { return Total > 0 && Missing == 0 && Reverted == 0 && Unknown == 0; } }
        /// <summary>
        /// Total leaves out not-applicable items and equals Applied + Missing + Reverted + Unknown
        /// + Unstable. Unstable does not prevent IsFullyApplied.
        /// </summary>
        public int Total { get; set; }
        public int Applied { get; set; }
        public int Missing { get; set; }
        public int Reverted { get; set; }
        public int Unknown { get; set; }
        public int NotApplicable { get; set; }
        // Vrácené položky vedené jako nestálé – nepočítají se mezi vrácené.
        public int Unstable { get; set; }
    }

    /// <summary>Postup od současného stavu k zadané úrovni: co přidat a co ustoupí.</summary>
    public class LevelPlan
    {
        public string Target { get; set; }
        public List<CatalogItem> ToApply { get; set; } = new List<CatalogItem>();
        // Jen to, co změnil program.
        public List<CatalogItem> ToRevert { get; set; } = new List<CatalogItem>();
    }

    /// <summary>
    /// Postavení uživatele na zjednodušené stupnici – z katalogu, ne zvlášť udržovaným souborem.
    /// </summary>
    public static class SimpleLevels
    {
        /// <summary>
        /// Ordered from lowest to highest; Previous and HighestFullyApplied rely on this order.
        /// Names are matched case-sensitively.
        /// </summary>
        public static readonly string[] Order = { "basic", "recommended", "maximum" };

        public static bool IsLevel(string level)
        {
            return level != null && Order.Contains(level);
        }

        static void CheckLevel(string level)
        {
            // Both null and unrecognised names throw.
            if (!IsLevel(level)) throw new ArgumentException("Unknown level: " + level, "level");
        }

        /// <summary>
        /// Položky patřící k úrovni (bez odborných nastavení).
        /// </summary>
        public static IEnumerable<CatalogItem> Items(Catalog c, string level)
        {
            CheckLevel(level);
            // Items is not an iterator, so the level check runs at call time rather than on
            // enumeration. Expert items never belong to a level.
            return c.Items.Where(i => i.InPreset(level) && !i.Expert);
        }

        /// <summary>Položky úrovně, které se na tenhle systém vztahují.</summary>
        public static List<CatalogItem> ApplicableItems(Catalog c, SystemInfo sys, string level)
        {
            return Items(c, level).Where(sys.Applies).ToList();
        }

        /// <summary>Úroveň, která na stupnici předchází zadané. Ta nejnižší nemá žádnou.</summary>
        public static string Previous(string level)
        {
            CheckLevel(level);
            int index = Array.IndexOf(Order, level);
            // The lowest level, "basic", returns null.
            return index == 0 ? null : Order[index - 1];
        }

        /// <summary>Položky, které jsou od jedné úrovně dál – rozdíl, o který se zvyšuje. U Basic si to stojí sám.</summary>
        public static List<CatalogItem> Added(Catalog c, SystemInfo sys, string level)
        {
            string prev = Previous(level);
            // For basic every applicable item counts. For recommended, only the items that basic
            // lacks.
            return ApplicableItems(c, sys, level).Where(i => prev == null || !i.InPreset(prev)).ToList();
        }

        /// <summary>
        /// Úklidové položky, které se na tenhle systém vztahují.
        /// </summary>
        public static List<CatalogItem> CleanupItems(Catalog c, SystemInfo sys)
        {
            // Cleanup items are not filtered by level or by the Expert flag.
            return c.Items.Where(i => i.Cleanup && sys.Applies(i)).ToList();
        }

        // Neznámý stav se počítá za provedený, je-li položka vedena mezi použitými.
        static bool CountsAsApplied(ItemState st, ICollection<string> applied, CatalogItem item)
        {
            // A null state never counts. Unknown counts only when the item Id is in the applied
            // list, compared case-insensitively.
            return st != null && (st.Status == ItemStatus.Applied
                || (st.Status == ItemStatus.Unknown && applied != null
                    && applied.Contains(item.Id, StringComparer.OrdinalIgnoreCase)));
        }

        /// <summary>Změří, jak je zadaná úroveň aktuálně provedená podle registru.</summary>
        public static LevelStatus Evaluate(Catalog c, SystemInfo sys, IDictionary<string, ItemState> states, ICollection<string> applied, string level,
                                           ICollection<string> unstable = null)
        {
            var st = new LevelStatus { Level = level };
            foreach (var item in ApplicableItems(c, sys, level))
            {
                ItemState s = null;
                // An item with no state entry, or with a null states dictionary, ends up as
                // Missing.
                if (states != null) states.TryGetValue(item.Id, out s);
                if (s != null && s.Status == ItemStatus.NotApplicable) { st.NotApplicable++; continue; }
                st.Total++;
                // The applied check comes first, so an Unknown item that is in the applied list
                // counts as Applied rather than Unknown. Partial, NotApplied, Error and any other
                // status fall to Missing.
                if (CountsAsApplied(s, applied, item)) st.Applied++;
                else if (s == null) st.Missing++;
                else if (s.Status == ItemStatus.Reverted)
                {
                    // Vrácené položky vedené jako nestálé se počítají zvlášť.
                    if (unstable != null && unstable.Contains(item.Id, StringComparer.OrdinalIgnoreCase)) st.Unstable++;
                    else st.Reverted++;
                }
                else if (s.Status == ItemStatus.Unknown) st.Unknown++;
                else st.Missing++;
            }
            return st;
        }

        /// <summary>Nejvyšší úroveň, jejíž nastavení jsou kompletně aplikovaná. null, když není hotová ani nejnižší.</summary>
        public static string HighestFullyApplied(Catalog c, SystemInfo sys, IDictionary<string, ItemState> states, ICollection<string> applied,
                                                 ICollection<string> unstable = null)
        {
            // Scans from highest to lowest and returns the first full level, so an incomplete
            // lower level does not stop a higher one. Each step re-evaluates the whole catalog.
            for (int k = Order.Length - 1; k >= 0; k--)
                if (Evaluate(c, sys, states, applied, Order[k], unstable).IsFullyApplied) return Order[k];
            return null;
        }

        /// <summary>
        /// Postup od současného stavu k úrovni target. Vrací jen změny, které provedl program.
        /// </summary>
        public static LevelPlan Plan(Catalog c, SystemInfo sys, IDictionary<string, ItemState> states,
                                     Func<CatalogItem, bool> changedByProgram, string target)
        {
            CheckLevel(target);
            var plan = new LevelPlan { Target = target };

            foreach (var item in ApplicableItems(c, sys, target))
            {
                ItemState s = null;
                if (states != null) states.TryGetValue(item.Id, out s);
                // Hotové a nepoužitelné položky se přeskočí.
                if (s != null && (s.Status == ItemStatus.Applied || s.Status == ItemStatus.NotApplicable)) continue;
                plan.ToApply.Add(item);
            }

            // Vrátit se má jen to, co cílová úroveň nezahrnuje a co změnil program.
            foreach (var item in ApplicableItems(c, sys, "maximum"))
            {
                // Revert candidates come only from the maximum level, so an item outside every
                // level is never reverted.
                if (item.InPreset(target)) continue;
                // A null delegate means nothing is reverted.
                if (changedByProgram == null || !changedByProgram(item)) continue;
                plan.ToRevert.Add(item);
            }

            return plan;
        }
    }

    /// <summary>Podle čeho rozhodují podmínky a které nastavení na tomhle systému vůbec mají smysl.</summary>
    public class SystemInfo
    {
        public string ProductName { get; private set; }
        public string EditionId { get; private set; }
        public string DisplayVersion { get; private set; }
        public int Build { get; private set; }
        public int Ubr { get; private set; }
        /// <summary>
        /// Build 19045 gives win10 and 22631 gives win11. An unreadable build stays 0 and counts as
        /// win10.
        /// </summary>
        public bool IsWin11 { get { return Build >= 22000; } }
        public string OsTag { get { return IsWin11 ? "win11" : "win10"; } }

        public bool IsAdmin { get; private set; }
        public string CurrentUserSid { get; private set; }
        public string CurrentUserName { get; private set; }
        public string TargetUserSid { get; private set; }
        public string TargetUserName { get; private set; }
        public bool TargetIsCurrentUser
        {
            // Compared case-insensitively. If both SIDs are null, this is true.
            get { return string.Equals(TargetUserSid, CurrentUserSid, StringComparison.OrdinalIgnoreCase); }
        }

        public bool PartOfDomain { get; private set; }
        public bool MdmEnrolled { get; private set; }

        /// <summary>Fiktivní systém pro testy – bez registru, domény a účtu, který nemá nikdo jiný.</summary>
        public static SystemInfo Synthetic(int build, bool isAdmin = false)
        {
            // Target and current SIDs match, so TargetIsCurrentUser is true. PartOfDomain and
            // MdmEnrolled stay false.
            return new SystemInfo
            {
                ProductName = build >= 22000 ? "Windows 11 Pro" : "Windows 10 Pro", EditionId = "Professional",
                DisplayVersion = build >= 22000 ? "24H2" : "22H2", Build = build, IsAdmin = isAdmin,
                CurrentUserSid = "S-1-5-21-1000-1000-1000-1001",
                CurrentUserName = "test", TargetUserSid = "S-1-5-21-1000-1000-1000-1001", TargetUserName = "test"
            };
        }

        /// <summary>Běží proces opravdu s právy správce? Ne podle toho, jestli je uživatel členem skupiny Administrators.</summary>
        public static bool IsElevated()
        {
            // Any exception counts as not elevated.
            try
            {
                using (var id = System.Security.Principal.WindowsIdentity.GetCurrent())
                    return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (Exception) { return false; }
        }

        public static SystemInfo Collect(string targetSidOverride = null)
        {
            var sys = new SystemInfo();
            using (var key = RegistryPath.OpenBase(Microsoft.Win32.RegistryHive.LocalMachine)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                sys.ProductName = (key?.GetValue("ProductName") as string) ?? "Windows";
                sys.EditionId = (key?.GetValue("EditionID") as string) ?? "";
                sys.DisplayVersion = (key?.GetValue("DisplayVersion") as string) ?? (key?.GetValue("ReleaseId") as string) ?? "";
                // A missing or non-numeric build leaves 0.
                int.TryParse((key?.GetValue("CurrentBuildNumber") as string) ?? (key?.GetValue("CurrentBuild") as string), out int build);
                sys.Build = build;
                object ubr = key?.GetValue("UBR");
                // UBR is used only when stored as a DWORD; anything else gives 0.
                sys.Ubr = ubr is int ? (int)ubr : 0;
            }
            // Corrects a "Windows 10" product name on a win11 build: "Windows 10 Pro" becomes
            // "Windows 11 Pro".
            if (sys.IsWin11 && sys.ProductName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                sys.ProductName = "Windows 11" + sys.ProductName.Substring("Windows 10".Length);

            var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            sys.IsAdmin = new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            // CurrentUserSid is null when the token has no user SID.
            sys.CurrentUserSid = id.User?.Value;
            sys.CurrentUserName = id.Name;
            id.Dispose();

            // Čí HKCU se má prohlížet a upravovat. Běží-li program jako správce, je id.User někdy správcův SID,
            // který se do skutečného uživatele nepromítne; pak se zjišťuje podle toho, do čí relace pasuje explorer.exe.
            sys.TargetUserSid = targetSidOverride;
            // An explicit override wins. The desktop lookup is tried only when running as
            // administrator, and the process account is the last fallback.
            if (string.IsNullOrEmpty(sys.TargetUserSid) && sys.IsAdmin) sys.TargetUserSid = FindDesktopUserSid();
            if (string.IsNullOrEmpty(sys.TargetUserSid)) sys.TargetUserSid = sys.CurrentUserSid;
            // If translation fails, the name is the SID string itself.
            sys.TargetUserName = SidToName(sys.TargetUserSid);

            try
            {
                // If WMI fails, PartOfDomain stays false. With several rows, the last one decides.
                using (var s = new System.Management.ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem"))
                    foreach (System.Management.ManagementObject o in s.Get())
                    {
                        object v = o["PartOfDomain"];
                        sys.PartOfDomain = v is bool b && b;
                    }
            }
            catch { }

            sys.MdmEnrolled = DetectMdm();
            return sys;
        }

        /// <summary>Je tohle vydání toho, kde má nastavení plný efekt? Jinde jsou zbytečná, ne chybná.</summary>
        public bool EditionHasFullEffect(CatalogItem item)
        {
            // With no edition list, the item has full effect everywhere.
            if (item.EditionsFull == null || item.EditionsFull.Count == 0) return true;
            string ed = (EditionId + " " + ProductName);
            // Substring match against edition plus product, so "Pro" matches "Professional Windows
            // 11 Pro".
            return item.EditionsFull.Any(e => ed.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public bool Applies(CatalogItem item)
        {
            // A null Os matches both tags. Build bounds of 0 mean no limit, and set bounds are
            // inclusive.
            if (item.Os != null && !string.Equals(item.Os, OsTag, StringComparison.OrdinalIgnoreCase)) return false;
            if (item.MinBuild > 0 && Build < item.MinBuild) return false;
            if (item.MaxBuild > 0 && Build > item.MaxBuild) return false;
            return true;
        }

        /// <summary>To samé pro jednu akci.</summary>
        public bool Applies(ActionDef a)
        {
            if (a.Os != null && !string.Equals(a.Os, OsTag, StringComparison.OrdinalIgnoreCase)) return false;
            if (a.MinBuild > 0 && Build < a.MinBuild) return false;
            if (a.MaxBuild > 0 && Build > a.MaxBuild) return false;
            return true;
        }

        public string OsSummary
        {
            get
            {
                // For example "Windows 10 Pro 22H2 (build 19045.0, Professional)". An empty
                // DisplayVersion drops its space.
                return ProductName + (string.IsNullOrEmpty(DisplayVersion) ? "" : " " + DisplayVersion) +
                       " (build " + Build + "." + Ubr + ", " + EditionId + ")";
            }
        }

        static string FindDesktopUserSid()
        {
            try
            {
                int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                using (var s = new System.Management.ManagementObjectSearcher(
                    "SELECT Handle, SessionId FROM Win32_Process WHERE Name = 'explorer.exe'"))
                    foreach (System.Management.ManagementObject o in s.Get())
                    {
                        // Only explorer.exe in this process's session is considered, and the first
                        // owner SID that is not empty wins.
                        if (Convert.ToInt32(o["SessionId"]) != session) continue;
                        var res = o.InvokeMethod("GetOwnerSid", null, null);
                        string sid = res == null ? null : res["Sid"] as string;
                        if (!string.IsNullOrEmpty(sid)) return sid;
                    }
            }
            catch { /* bez něj se použije účet procesu */ }
            return null;
        }

        public static string SidToName(string sid)
        {
            try
            {
                // A null or malformed SID, or one that cannot be translated, is returned
                // unchanged.
                return new System.Security.Principal.SecurityIdentifier(sid)
                    .Translate(typeof(System.Security.Principal.NTAccount)).Value;
            }
            catch { return sid; }
        }

        static bool DetectMdm()
        {
            try
            {
                using (var enr = RegistryPath.OpenBase(Microsoft.Win32.RegistryHive.LocalMachine)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Enrollments"))
                {
                    if (enr == null) return false;
                    foreach (string name in enr.GetSubKeyNames())
                    using (var e = enr.OpenSubKey(name))
                    {
                        string provider = e?.GetValue("ProviderID") as string;
                        object state = e?.GetValue("EnrollmentState");
                        // Only an enrollment with a non-empty ProviderID and a DWORD
                        // EnrollmentState of 1 counts.
                        if (!string.IsNullOrEmpty(provider) && state is int && (int)state == 1) return true;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
