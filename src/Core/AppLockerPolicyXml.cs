using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace WindowsPrivacy.Core
{
    // Pure editing of an AppLocker policy document. Deliberately free of IO,
    // so it can be tested without an active AppLocker service.
    //
    // Only the packaged app (Appx) rule collection is ever read or written.
    // Every other collection in the document is carried through unchanged.
    public static class AppLockerPolicyXml
    {
        /// <summary>
        /// A fixed Id lets later runs recognise the wildcard Allow rule as ours and remove it
        /// again.
        /// </summary>
        public const string OwnAllowRuleId = "67697e4c-f536-4ab2-8962-24836540e3ed";

        /// <summary>
        /// Every generated rule applies to this SID, so it covers all users.
        /// </summary>
        public const string Everyone = "S-1-1-0";

        public const string NotConfigured = "NotConfigured";
        public const string Enabled       = "Enabled";
        public const string AuditOnly     = "AuditOnly";

        private const string Appx = "Appx";

        // Returns the modified document as ASCII XML. A missing Appx
        // collection is created first.
        public static string AddBlock(string localXml, string ruleId, string package, string publisher, out AppLockerBlockInfo info)
        {
            var doc = Load(localXml);
            // A newly created collection starts as NotConfigured, so OriginalMode then reports
            // NotConfigured.
            var col = FindCollection(doc, Appx) ?? CreateCollection(doc, Appx);

            // This is a snapshot taken before anything is appended, so HadRules and AlreadyPresent
            // describe the document as it was passed in.
            var existing = Rules(col).ToList();
            info = new AppLockerBlockInfo
            {
                OriginalMode  = ModeOf(col),
                HadRules      = existing.Count > 0,
                AlreadyPresent = existing.Any(r => SameId(r, ruleId))
            };

            // Enforcing AppLocker while no Allow rule is present stops every
            // packaged app, which is not the intent. The Deny rules only
            // subtract from that set, so a wildcard Allow covers everything else.
            if (!existing.Any(r => string.Equals(r.GetAttribute("Action"), "Allow", StringComparison.OrdinalIgnoreCase)))
            {
                // Publisher and product are both "*", so this rule allows every signed packaged
                // app.
                col.AppendChild(PublisherRule(doc, OwnAllowRuleId,
                    "AlriNor Privacy Protector - allow signed packaged apps", "Allow", "*", "*"));
                info.AddedAllow = true;
            }

            // Skipping an existing Id keeps the collection from holding two rules with the same
            // Id.
            if (!info.AlreadyPresent)
                col.AppendChild(PublisherRule(doc, ruleId,
                    "AlriNor Privacy Protector - block " + package, "Deny", publisher, package));

            // A NotConfigured collection leaves its rules unused, so
            // enforcement is switched on.
            col.SetAttribute("EnforcementMode", Enabled);
            // The caller needs info.OriginalMode later as restoreMode for RemoveBlock to put the
            // previous mode back.
            return ToAscii(doc);
        }

        // Removes our Deny rule. The Allow rule is ours, so it is removed too
        // unless another of our block rules still relies on it. When none of
        // our rules is present the document is returned unchanged.
        public static string RemoveBlock(string localXml, string ruleId, IEnumerable<string> otherOwnRuleIds, string restoreMode)
        {
            var doc = Load(localXml);
            var col = FindCollection(doc, Appx);
            if (col == null) return ToAscii(doc);

            // The list is materialised before removing, because removing nodes while ChildNodes is
            // being enumerated would break the enumeration.
            var mine = Rules(col).Where(r => SameId(r, ruleId)).ToList();
            // Even this early return re-serialises the document, so a missing Version attribute is
            // added and whitespace is dropped.
            if (mine.Count == 0) return ToAscii(doc);
            foreach (var r in mine) col.RemoveChild(r);

            // A null list counts as empty. The rule being removed is excluded, and Ids are
            // compared without braces and without regard to case.
            var others = new HashSet<string>((otherOwnRuleIds ?? Enumerable.Empty<string>())
                .Where(x => !SameGuid(x, ruleId)).Select(Norm), StringComparer.OrdinalIgnoreCase);
            // True while any other block rule of ours is still in the collection. In that case the
            // shared Allow rule and the mode are left alone.
            bool stillUsed = Rules(col).Any(r => others.Contains(Norm(r.GetAttribute("Id"))));
            if (!stillUsed)
            {
                // The list is materialised before removing for the same reason as above.
                foreach (var r in Rules(col).Where(r => SameId(r, OwnAllowRuleId)).ToList())
                    col.RemoveChild(r);

                // Rules that are not ours keep enforcement on.
                if (!Rules(col).Any())
                    col.SetAttribute("EnforcementMode", string.IsNullOrEmpty(restoreMode) ? NotConfigured : restoreMode);
                else if (!string.IsNullOrEmpty(restoreMode))
                    col.SetAttribute("EnforcementMode", restoreMode);
            }
            return ToAscii(doc);
        }

        // Any rule present in the effective policy but absent from the
        // machine-local one is administered elsewhere (for example a domain
        // policy).
        public static bool IsManagedElsewhere(string localXml, string effectiveXml)
        {
            // Either document failing to parse throws FormatException.
            var local = FindCollection(Load(localXml), Appx);
            var effective = FindCollection(Load(effectiveXml), Appx);
            // With no Appx collection in the effective policy, nothing can be managed elsewhere.
            if (effective == null) return false;
            // When the local collection is missing, every effective rule counts as foreign.
            var localIds = new HashSet<string>(local == null ? Enumerable.Empty<string>() :
                Rules(local).Select(r => Norm(r.GetAttribute("Id"))), StringComparer.OrdinalIgnoreCase);
            return Rules(effective).Any(r => !localIds.Contains(Norm(r.GetAttribute("Id"))));
        }

        // mode is the collection's EnforcementMode, or NotConfigured when the
        // collection itself is absent.
        public static bool HasBlock(string xml, string ruleId, string package, out string mode)
        {
            var col = FindCollection(Load(xml), Appx);
            // mode is assigned before the early return, so the out parameter is always set.
            mode = col == null ? NotConfigured : ModeOf(col);
            if (col == null) return false;

            // Requiring ProductName as well prevents a forged or colliding
            // rule from counting as our block.
            return Rules(col).Any(r => SameId(r, ruleId)
                && string.Equals(r.GetAttribute("Action"), "Deny", StringComparison.OrdinalIgnoreCase)
                && r.GetElementsByTagName("FilePublisherCondition").OfType<XmlElement>()
                    .Any(c => string.Equals(c.GetAttribute("ProductName"), package, StringComparison.OrdinalIgnoreCase)));
        }

        // Projects the raw registry inputs the engine reads (no Registry handle
        // here, so this stays pure and testable). Only an integer enforcement
        // mode counts. When the rule blob cannot be parsed as XML, a plain
        // text search for a Deny action and the package name decides.
        public static void ReadRegistryState(object enforcementMode, string ruleValue, string package,
            out bool enforced, out bool auditOnly, out bool hasRule)
        {
            // Only a boxed int counts. A long, a string or any int other than 0 or 1 leaves both
            // flags false.
            enforced  = enforcementMode is int && (int)enforcementMode == 1;
            auditOnly = enforcementMode is int && (int)enforcementMode == 0;
            hasRule   = false;
            // A null or empty rule value means no rule.
            if (string.IsNullOrEmpty(ruleValue)) return;
            try
            {
                // Here the root element itself is the rule. Load is not used, because it would
                // demand an AppLockerPolicy root.
                var d = new XmlDocument { XmlResolver = null };
                d.LoadXml(ruleValue);
                var root = d.DocumentElement;
                hasRule = root != null
                    && string.Equals(root.GetAttribute("Action"), "Deny", StringComparison.OrdinalIgnoreCase)
                    && root.GetElementsByTagName("FilePublisherCondition").OfType<XmlElement>()
                        .Any(c => string.Equals(c.GetAttribute("ProductName"), package, StringComparison.OrdinalIgnoreCase));
            }
            catch (XmlException)
            {
                // The fallback matches only the exact text Action="Deny" and
                // ProductName="<package>" with double quotes and no spaces around '='.
                hasRule = ruleValue.IndexOf("Action=\"Deny\"", StringComparison.OrdinalIgnoreCase) >= 0
                    && ruleValue.IndexOf("ProductName=\"" + package + "\"", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private static XmlDocument Load(string xml)
        {
            // XmlResolver = null: never fetch external entities, and never
            // resolve relative DTD references against the working directory.
            var doc = new XmlDocument { XmlResolver = null, PreserveWhitespace = false };
            try
            {
                // DtdProcessing.Prohibit is enough here: any DOCTYPE and thus
                // every entity reference is refused at parse time, so no
                // resolver setting can matter. XmlResolver is set anyway as
                // belt and braces for other overloads.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                // Null is treated as empty, which then fails to parse. Trim is needed because
                // whitespace before an XML declaration is a parse error.
                using (var r = XmlReader.Create(new StringReader((xml ?? "").Trim()), settings))
                    doc.Load(r);
            }
            catch (XmlException ex)
            {
                // Callers only ever see FormatException for malformed input, never XmlException.
                throw new FormatException("AppLocker policy XML: " + ex.Message, ex);
            }
            // The comparison is ordinal and includes any prefix, so a prefixed or differently
            // cased root is rejected.
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "AppLockerPolicy")
                throw new FormatException("AppLocker policy XML: root element must be AppLockerPolicy");
            // Every output document carries a Version attribute, defaulting to "1".
            if (!doc.DocumentElement.HasAttribute("Version")) doc.DocumentElement.SetAttribute("Version", "1");
            return doc;
        }

        private static XmlElement FindCollection(XmlDocument doc, string type)
        {
            // Only direct children of the root are searched and only the first match is used. Type
            // is matched without regard to case.
            return doc.DocumentElement.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.Name == "RuleCollection"
                    && string.Equals(e.GetAttribute("Type"), type, StringComparison.OrdinalIgnoreCase));
        }

        private static XmlElement CreateCollection(XmlDocument doc, string type)
        {
            var col = doc.CreateElement("RuleCollection");
            col.SetAttribute("Type", type);
            col.SetAttribute("EnforcementMode", NotConfigured);
            doc.DocumentElement.AppendChild(col);
            return col;
        }

        private static IEnumerable<XmlElement> Rules(XmlElement col)
        {
            // Any child whose name ends in "Rule" and has an Action attribute counts, so path and
            // hash rules count too, not only FilePublisherRule.
            return col.ChildNodes.OfType<XmlElement>()
                .Where(e => e.Name.EndsWith("Rule", StringComparison.Ordinal) && e.HasAttribute("Action"));
        }

        private static string ModeOf(XmlElement col)
        {
            var m = col.GetAttribute("EnforcementMode");
            // A missing or empty EnforcementMode is reported as NotConfigured.
            return string.IsNullOrEmpty(m) ? NotConfigured : m;
        }

        /// <summary>
        /// For example, " {ABC} " becomes "ABC", and null becomes "".
        /// </summary>
        private static string Norm(string id) { return (id ?? "").Trim().Trim('{', '}'); }

        private static bool SameGuid(string a, string b)
        {
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameId(XmlElement rule, string id) { return SameGuid(rule.GetAttribute("Id"), id); }

        private static XmlElement PublisherRule(XmlDocument doc, string id, string name, string action,
            string publisher, string product)
        {
            var rule = doc.CreateElement("FilePublisherRule");
            // The Id is stored without braces, whatever form it was passed in.
            rule.SetAttribute("Id", Norm(id));
            rule.SetAttribute("Name", name);
            rule.SetAttribute("Description", "");
            rule.SetAttribute("UserOrGroupSid", Everyone);
            rule.SetAttribute("Action", action);

            var conditions = doc.CreateElement("Conditions");
            var pub = doc.CreateElement("FilePublisherCondition");
            pub.SetAttribute("PublisherName", publisher);
            pub.SetAttribute("ProductName",   product);
            pub.SetAttribute("BinaryName",    "*");
            var v = doc.CreateElement("BinaryVersionRange");
            v.SetAttribute("LowSection", "0.0.0.0");
            v.SetAttribute("HighSection", "*");
            pub.AppendChild(v);
            conditions.AppendChild(pub);
            rule.AppendChild(conditions);
            return rule;
        }

        private static string ToAscii(XmlDocument doc)
        {
            // ASCII keeps every hop to the policy store predictable.
            var settings = new XmlWriterSettings
            {
                Encoding = new ASCIIEncoding(),
                OmitXmlDeclaration = true,
                Indent = false
            };
            using (var ms = new MemoryStream())
            {
                // The writer must be disposed, and so flushed, before the stream is read.
                using (var w = XmlWriter.Create(ms, settings)) doc.Save(w);
                return Encoding.ASCII.GetString(ms.ToArray());
            }
        }
    }
}
