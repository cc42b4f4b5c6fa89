namespace LensControlService.Interfaces;

/// <summary>
/// The WMI object that a management event carries.
/// </summary>
public interface IManagementBaseObject
{
    string GetPropertyValue(string propertyName);
    IManagementBaseObject GetPropertyBaseObject(string propertyName);
}
