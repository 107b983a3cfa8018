namespace WindowsPrivacy.Core
{
    /// <summary>The status of one catalogue item (see <see cref="ItemState.Aggregate"/>).</summary>
    public enum ItemStatus
    {
        Applied,
        Partial,
        NotApplied,
        Reverted,
        NotApplicable,
        Unknown,
        Error
    }

    /// <summary>The measured state of one action.</summary>
    public enum ActionStatus
    {
        Ok,
        Different,
        Missing,
        NotApplicable,
        Unknown,
        Error,
        // The service and task handlers' word for "not in the wanted state": the same value, so
        // NeedsChange sees a changed service or task.
        Unsafe = Different
    }

    /// <summary>The result of one Apply or Revert.</summary>
    public enum OutcomeKind
    {
        Done,
        AlreadyOk,
        Skipped,
        Failed,
        NotPersisted,
        RevertedLater,
        // Success goes by three names in the handlers; every consumer must see all of them.
        Applied = Done,
        Changed = Done
    }

    public enum FindingSeverity
    {
        Info,
        Warning,
        Problem
    }
}
