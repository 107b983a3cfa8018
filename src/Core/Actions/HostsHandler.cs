using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Blocks domains in the hosts file. The program's entries live in a block of their own between
    /// two marker lines, so the user's own lines are never touched. All hosts actions share one
    /// backup of the original file under "hosts".
    /// </summary>
    public class HostsHandler : ActionHandler
    {
        public override string Type { get { return "hosts"; } }

        const string BackupKey = "hosts";
        const string Begin = "# BEGIN " + Brand.ProductName;
        const string End = "# END " + Brand.ProductName;
        static readonly string[] Sinks = { "0.0.0.0", "127.0.0.1", "::", "::1" };

        // The hosts file split into the user's lines and the domains of the program's block.
        class HostsFile
        {
            public string Text;
            public string Nl;
            public List<string> Lines = new List<string>();
            public List<string> Ours = new List<string>();
            public int At = -1;   // where the block stands among Lines

            public HashSet<string> Blocked()
            {
                // The user's own lines count too, so a domain the user already sinks is neither
                // added again nor reported missing.
                return new HashSet<string>(Ours.Concat(Lines.SelectMany(Sunk)), StringComparer.OrdinalIgnoreCase);
            }
        }

        // The host names a line sends nowhere: "0.0.0.0 a.com b.com # comment".
        static IEnumerable<string> Sunk(string line)
        {
            int hash = line.IndexOf('#');
            var parts = (hash >= 0 ? line.Substring(0, hash) : line).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 1 && Sinks.Contains(parts[0]) ? parts.Skip(1) : Enumerable.Empty<string>();
        }

        static HostsFile Read(string path)
        {
            var f = new HostsFile { Text = File.Exists(path) ? File.ReadAllText(path) : "" };
            // LF only when the file has LF and no CRLF anywhere; an empty or missing file gets
            // CRLF.
            f.Nl = f.Text.Contains("\n") && !f.Text.Contains("\r\n") ? "\n" : "\r\n";
            bool inside = false;
            // A text that ends in a line break splits into a last empty element, and Write relies
            // on that to place a new block before that break.
            foreach (var raw in f.Text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // Only the first BEGIN fixes where the block goes. Domains of any later block are
                // merged into Ours and its marker lines dropped, so the next Write leaves a single
                // block. Inside a block only sunk host names are kept, each once in any case.
                if (!inside && line == Begin) { inside = true; if (f.At < 0) f.At = f.Lines.Count; }
                else if (inside && line == End) inside = false;
                else if (inside) f.Ours.AddRange(Sunk(line).Where(d => !f.Ours.Contains(d, StringComparer.OrdinalIgnoreCase)));
                else f.Lines.Add(line);
            }
            return f;
        }

        static void Write(string path, HostsFile f)
        {
            var lines = new List<string>(f.Lines);
            // With no domains left the markers are not written either, so the block disappears.
            if (f.Ours.Count > 0)
            {
                // A new block goes before the final line break, so taking it out again leaves the file as it was.
                int at = f.At >= 0 ? f.At : lines.Count > 0 && lines[lines.Count - 1] == "" ? lines.Count - 1 : lines.Count;
                // Example: "a\r\nb\r\n" reads as ["a","b",""]. The block goes in at index 2, and
                // the join keeps both the break after "b" and the trailing one.
                lines.InsertRange(at, new[] { Begin }.Concat(f.Ours.Select(d => "0.0.0.0 " + d)).Concat(new[] { End }));
            }
            AtomicFile.WriteText(path, string.Join(f.Nl, lines));
        }

        public override ActionState Detect(ActionDef a, EngineContext ctx)
        {
            string expected = a.Domains.Count + "/" + a.Domains.Count;
            if (!ctx.Sys.Applies(a)) return State(a, ActionStatus.NotApplicable, null, expected, L.T("na.os"));
            try
            {
                var blocked = Read(ctx.HostsPath).Blocked();
                int n = a.Domains.Count(blocked.Contains);
                return State(a, n == a.Domains.Count ? ActionStatus.Ok : n > 0 ? ActionStatus.Different : ActionStatus.Missing,
                    n + "/" + a.Domains.Count, expected);
            }
            catch (UnauthorizedAccessException)
            {
                return State(a, ActionStatus.Unknown, null, expected, L.T("detect.noAccess"));
            }
            catch (Exception ex) { return State(a, ActionStatus.Error, null, expected, ex.Message); }
        }

        public override ActionOutcome Apply(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            bool recorded = false;
            try
            {
                var f = Read(ctx.HostsPath);
                var blocked = f.Blocked();
                var missing = a.Domains.Where(d => !blocked.Contains(d)).ToList();
                if (missing.Count == 0) return Outcome(a, OutcomeKind.AlreadyOk);
                // Only the first recording is kept, so the backup is the file as it was before any
                // block of ours.
                recorded = ctx.Backup.RecordIfAbsent(BackupKey, new BackupEntry
                {
                    Existed = File.Exists(ctx.HostsPath), Kind = "Hosts", Value = f.Text
                });
                f.Ours.AddRange(missing);
                Write(ctx.HostsPath, f);
            }
            catch (Exception ex)
            {
                // Forgotten only when this call recorded it, so a backup from an earlier apply
                // survives a failure here.
                if (recorded) ctx.Backup.Forget(BackupKey);
                return Failure(a, ex);
            }
            // Read again from disk, so a write that did not stick reports NotPersisted.
            var after = Detect(a, ctx);
            var o = Outcome(a, after.IsOk ? OutcomeKind.Done : OutcomeKind.NotPersisted);
            o.ValueAfter = after.Current;
            return o;
        }

        public override bool HasOriginal(ActionDef a, EngineContext ctx)
        {
            var ours = Read(ctx.HostsPath).Ours;
            // Only the program's block counts; a domain sunk by the user alone has no original to
            // go back to.
            return a.Domains.Any(d => ours.Contains(d, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Takes this action's entries out of the block; once the block is empty the
        /// original file comes back from the backup.</summary>
        public override ActionOutcome Revert(ActionDef a, EngineContext ctx)
        {
            return Remove(a, ctx, true);
        }

        /// <summary>Takes out only the entries the program added: whatever the user wrote himself,
        /// before or after, stays.</summary>
        public ActionOutcome RevertOwn(ActionDef a, EngineContext ctx)
        {
            return Remove(a, ctx, false);
        }

        ActionOutcome Remove(ActionDef a, EngineContext ctx, bool restoreOriginal)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            try
            {
                var f = Read(ctx.HostsPath);
                int removed = f.Ours.RemoveAll(d => a.Domains.Contains(d, StringComparer.OrdinalIgnoreCase));
                var backup = ctx.Backup.Get(BackupKey);
                // The backup comes back only when this call emptied the block. While other
                // actions' domains are still inside, the file is rewritten instead.
                bool restore = restoreOriginal && removed > 0 && f.Ours.Count == 0 && backup != null;
                if (restore) AtomicFile.WriteText(ctx.HostsPath, backup.Value ?? "");
                else if (removed > 0) Write(ctx.HostsPath, f);
                // Once nothing of ours is left the backup is dropped, also after RevertOwn, which
                // never writes it back.
                if (f.Ours.Count == 0) ctx.Backup.Remove(BackupKey);
                return Outcome(a, removed > 0 ? OutcomeKind.Done : OutcomeKind.AlreadyOk,
                    restore ? L.T("revert.fromBackup") : null);
            }
            catch (Exception ex) { return Failure(a, ex); }
        }
    }
}
