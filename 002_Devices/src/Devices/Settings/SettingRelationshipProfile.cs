namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Only one member exists, so every product resolves to Default.
    /// </summary>
    internal enum SettingRelationshipProfile
    {
        /// <summary>
        /// Default setting relationship profile for all products. Covers all product-specific configuration.
        /// </summary>
        Default,
    }
}
