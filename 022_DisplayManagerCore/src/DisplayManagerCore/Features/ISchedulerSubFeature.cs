using System.Collections;
using IXVEVO.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Interface class for Scheduler sub feature
    /// </summary>
    internal interface ISchedulerSubFeature
    {
        /// <summary>
        /// Checks the data can be parsed for the feature
        /// </summary>
        /// <param name="data">Data array</param>
        /// <param name="value">Value to be returned</param>
        /// <returns>True if parsable, False if not</returns>
        bool TryParseFromData(ArrayList data, out object value);
    }
}
