/*
 * Creates WebexPlugin instances for descriptors whose PluginGuid equals the Webex guid, passing
 * the shared logger factory and the descriptor's guid, id and name. Create checks CanCreate itself
 * and throws InvalidOperationException for any other descriptor; each plugin it returns builds and
 * owns its own message processor.
 */
using CallControl.Softphones;
using Microsoft.Extensions.Logging;
using System;

namespace CallControl.Plugin.Webex
{
    public class WebexPluginFactory : ISoftphonePluginFactory
    {
        private readonly ILoggerFactory loggerFactory;

        public WebexPluginFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public bool CanCreate(SoftphoneDescriptor descriptor)
        {
            return descriptor.PluginGuid == PluginGuid.WEBEX;
        }

        public ISoftphonePlugin Create(SoftphoneDescriptor descriptor)
        {
            if (!CanCreate(descriptor))
            {
                throw new InvalidOperationException($"Cannot create plugin {descriptor.PluginName} with guid {descriptor.PluginGuid}");
            }

            return new WebexPlugin(loggerFactory, descriptor.PluginGuid, descriptor.PluginId, descriptor.PluginName);
        }
    }
}
