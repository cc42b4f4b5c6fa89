/*
 * Exposes a WMI ManagementBaseObject through IManagementBaseObject. Property values are read as
 * strings, and an embedded object property is wrapped in another wrapper of this same type.
 */
using System.Management;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers.EventWatcher;

/// <inheritdoc cref="IManagementBaseObject" />
public sealed class ManagementBaseObjectWrapper : IManagementBaseObject
{
    private ManagementBaseObject managementBaseObject;

    /// <inheritdoc />
    public ManagementBaseObjectWrapper(ManagementBaseObject managementBaseObject)
    {
        this.managementBaseObject = managementBaseObject;
    }

    /// <inheritdoc />
    public string GetPropertyValue(string propertyName)
    {
        // A property whose value is null yields null, but the indexer itself throws for a name the
        // object does not have.
        return managementBaseObject[propertyName]?.ToString();
    }

    /// <inheritdoc />
    public IManagementBaseObject GetPropertyBaseObject(string propertyName)
    {
        if (managementBaseObject[propertyName] is ManagementBaseObject baseObject)
        {
            return new ManagementBaseObjectWrapper(baseObject);
        }

        return null;
    }
}
