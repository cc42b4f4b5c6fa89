/*
 * Builds TeamsPlugin instances only for descriptors carrying the Teams plugin guid, giving each
 * its own typed logger and the ITeamsApi held by the factory.
 */
using System;
using Microsoft.Extensions.Logging;
using CallControl.Softphones;

namespace CallControl.Plugin.Teams
{
    public class TeamsPluginFactory : ISoftphonePluginFactory
    {
        private readonly ILoggerFactory loggerFactory;
        /// <summary>
        /// Every plugin this factory creates receives this same ITeamsApi instance.
        /// </summary>
        private readonly ITeamsApi teamsApi;

        public TeamsPluginFactory(ILoggerFactory loggerFactory, ITeamsApi teamsApi)
        {
            this.loggerFactory = loggerFactory;
            this.teamsApi = teamsApi;
        }

        public bool CanCreate(SoftphoneDescriptor descriptor)
        {
            return descriptor.PluginGuid == PluginGuid.TEAMS;
        }

        public ISoftphonePlugin Create(SoftphoneDescriptor descriptor)
        {
            // Checking CanCreate first makes a descriptor for another softphone throw instead of
            // producing a Teams plugin under a foreign guid.
            if (!CanCreate(descriptor))
            {
                throw new InvalidOperationException($"Cannot create plugin {descriptor.PluginName} with guid {descriptor.PluginGuid}");
            }

            return new TeamsPlugin(loggerFactory.CreateLogger<TeamsPlugin>(), descriptor.PluginGuid, descriptor.PluginId, descriptor.PluginName, teamsApi);
        }
    }
}
