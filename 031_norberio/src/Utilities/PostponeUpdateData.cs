namespace LensControlService.Utilities
{
    /// <summary>
    /// An update policy of a device or an application as the user postpones it: the target, how often it was and may
    /// be postponed, and until when.
    /// </summary>
    public sealed class PostponeUpdateData
    {
        public int NumberOfPostpones { get; set; }
        public int AllowedNumberOfPostpones { get; set; }
        public DateTime? DateWhenPostponeFinishes { get; set; }
        public bool? UseLatest { get; set; }
        public string Version { get; set; } = "";
        public string ArchiveUrl { get; set; } = "";
        public string ReleaseNotesUrl { get; set; } = "";
        public bool? SilentUpdateProcessed { get; set; }
        public bool IgnorePolicyDfuAndUseReleaseChannel { get; set; }
    }
}
