/*
 * Wraps one IManagementBaseObject in an EventArgs, which handlers read through a property set only
 * at construction.
 */
using System;

namespace LensControlService.Interfaces
{
    public sealed class ManagementEventArgs : EventArgs
    {
        public ManagementEventArgs(IManagementBaseObject managementBaseObject)
        {
            ManagementBaseObject = managementBaseObject;
        }

        public IManagementBaseObject ManagementBaseObject { get; }
    }
}
