namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Selects which config type an atomic registration carries. ApplyRegistrations processes these
    /// in arrival order.
    /// </summary>
    internal enum SettingRelationshipRegistrationType
    {
        /// <summary>
        /// An atomic parent setting registration. Uses <see cref="ParentSettingConfig"/>.
        /// </summary>
        ParentSetting,
        /// <summary>
        /// An atomic child setting registration. Uses <see cref="ChildSettingConfig"/>.
        /// </summary>
        ChildSetting,
        /// <summary>
        /// An atomic parent-to-child setting relationship registration. Uses <see cref="RelationshipConfig"/>.
        /// </summary>
        Relationship,
    }
}
