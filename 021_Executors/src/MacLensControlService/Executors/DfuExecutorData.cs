namespace LensControlService.Executors
{
    /// <summary>
    /// Supplimenatry Executor information for DFU.
    /// </summary>
    public sealed class ExecutorData
    {
        /// <summary>
        /// Defaults to an empty string, so an unset name reads as "" rather than null.
        /// </summary>
        public string FileName { get; set; } = "";
    }

}
