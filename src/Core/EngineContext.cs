using System;
using System.Collections.Generic;

namespace WindowsPrivacy.Core
{
    // Per-run inputs of the handlers.
    public class EngineContext
    {
        public SystemInfo Sys { get; set; }
        public BackupStore Backup { get; set; }
        public Logger Log { get; set; }
        public string DataDir { get; set; }
        /// <summary>
        /// Default points at the system hosts file under the expanded %SystemRoot%; a run may set
        /// another path.
        /// </summary>
        public string HostsPath { get; set; } = System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\etc\hosts");
        public System.Threading.CancellationToken Cancel { get; set; }

        public static string DefaultDataDir { get { return Brand.DataDir; } }
    }

    public abstract class ActionHandler
    {
        /// <summary>
        /// Handler kind name for the actions this handler serves.
        /// </summary>
        public abstract string Type { get; }

        /// <summary>
        /// Reports the current state of one action without changing anything.
        /// </summary>
        public abstract ActionState Detect(ActionDef a, EngineContext ctx);
        public abstract ActionOutcome Apply(ActionDef a, EngineContext ctx);

        // Undo one managed change to its backed up value.
        public abstract ActionOutcome Revert(ActionDef a, EngineContext ctx);

        // Per-run preparation with a shared view of the whole action list.
        // Default no-op.
        public virtual void BeginSession(EngineContext ctx, IList<ActionDef> actions) { }

        // Whether a distinct backed-up original exists. Default false: a
        // handler with no backup concept never claims an original.
        public virtual bool HasOriginal(ActionDef a, EngineContext ctx) { return false; }

        protected static ActionState State(ActionDef a, ActionStatus s, string current = null, string expected = null, string detail = null)
        {
            return new ActionState { Action = a, Status = s, Current = current, Expected = expected, Detail = detail };
        }

        protected static ActionOutcome Outcome(ActionDef a, OutcomeKind k, string msg = null)
        {
            return new ActionOutcome { Action = a, Kind = k, Message = msg };
        }

        /// <summary>
        /// An explicit nonzero code wins; otherwise the exception's HResult is used, and 0 with no
        /// exception.
        /// </summary>
        protected static ActionOutcome Failure(ActionDef a, Exception ex, int code = 0)
        {
            // Message stays null when no exception is given.
            return new ActionOutcome { Action = a, Kind = OutcomeKind.Failed, Error = ex,
                ErrorCode = code != 0 ? code : (ex?.HResult ?? 0),
                Message = ex != null ? ex.Message : null };
        }
    }
}
