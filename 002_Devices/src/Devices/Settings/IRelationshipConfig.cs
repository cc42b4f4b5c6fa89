using System.Collections.Generic;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Marker interface for all relationship configurations that hold links to parent settings.
    /// </summary>
    internal interface IRelationshipConfig
    {
        /// <summary>
        /// Returns the collection of parent setting names that this configuration is linked to.
        /// </summary>
        IReadOnlyList<string> GetParentSettingNames();
    }
}
