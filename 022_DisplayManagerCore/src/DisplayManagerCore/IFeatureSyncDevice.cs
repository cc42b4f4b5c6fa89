namespace DisplayManagerCore
{
    /// <summary>
    /// Represents an external Device using the IFeatureSyncDevice interface 
    /// </summary>
    public interface IFeatureSyncDevice
    {
        string GetDeviceId();
        List<object> GetFeatures();
        /// <summary>
        /// val is an out parameter, so it is assigned even when this returns false.
        /// </summary>
        bool CheckFeatureValueForUpdate(object featureName, out object val);
        bool FeatureValueChanged(object featureName, object val);
    }
}
