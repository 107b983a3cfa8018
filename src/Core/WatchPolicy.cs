using System;
using System.Collections.Generic;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Paměť hlídače o jedné položce.
    /// </summary>
    public class WatchItemState
    {
        /// <summary>
        /// A new entry starts with a zero count, null timestamps and both flags false.
        /// </summary>
        public int RevertCount { get; set; }
        /// <summary>
        /// Both timestamps are nullable and stay null until set, so anything reading them must
        /// handle null.
        /// </summary>
        public DateTime? LastReverted { get; set; }
        public bool Unstable { get; set; }
        public DateTime? LastNotified { get; set; }
        /// <summary>Položka čeká na zpracování.</summary>
        public bool Pending { get; set; }
    }

    /// <summary>Co má příští běh hlídače udělat s hlídanými změnami.</summary>
    public class WatchRunPlan
    {
        /// <summary>Položky k vrácení zpátky.</summary>
        public List<string> ToFix { get; } = new List<string>();
        /// <summary>Položky, o nichž se má jen upozornit.</summary>
        public List<string> ToNotify { get; } = new List<string>();
        /// <summary>Položky, které se nově staly nestálými.</summary>
        public List<string> NewlyUnstable { get; } = new List<string>();
        /// <summary>Nestálé položky.</summary>
        public List<string> Unstable { get; } = new List<string>();
    }
}
