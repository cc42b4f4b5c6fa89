/*
 * Background service that reacts to three bus events: cloud registration completing starts the
 * Lens message sender, registration being terminated stops it, and telemetry-settings update
 * requests are turned into Zoo entity update messages. An update is sent only when the key-value
 * database identifies the device as a Lens desktop application. The settings are wrapped in a
 * management schema nested under Data.Com.Poly and sent through the shared sender. Errors while
 * handling an update are logged and not rethrown.
 */
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace LensControlService.LensMessaging
{
    public sealed class TelemetryZooEntityUpdateService : EventHandlingBackgroundService
    {
        private readonly LensMessageSender lensMessageSender;
        private readonly IKeyValueDatabase keyDatabase;

        public TelemetryZooEntityUpdateService(
            ILogger<TelemetryZooEntityUpdateService> logger,
            IBus eventBus,
            LensMessageSender lensMessageSender,
            IKeyValueDatabase keyDatabase
        ) : base(logger, nameof(TelemetryZooEntityUpdateService), eventBus)
        {
            this.logger = logger;
            this.lensMessageSender = lensMessageSender;
            this.keyDatabase = keyDatabase;

            // Handlers are registered in the constructor; the terminated handler is the only
            // asynchronous one and returns the sender's stop task.
            subscription
                .RegisterBlocking<TelemetryZooEntityUpdateRequested>(HandleTelemetryZooEntityUpdate)
                .RegisterBlocking<LensCloudRegistrationComplete>(HandleLensCloudRegistrationComplete)
                .RegisterNonBlocking<LensCloudRegistrationTerminated>(HandleLensCloudRegistrationTerminatedAsync);
        }

        private void HandleLensCloudRegistrationComplete(LensCloudRegistrationComplete c)
        {
            // Starting the sender with the base class's graceful shutdown token ties the sender's
            // run to that token.
            lensMessageSender.Start(gracefulShutdownToken);
        }

        private Task HandleLensCloudRegistrationTerminatedAsync(LensCloudRegistrationTerminated c)
        {
            return lensMessageSender.StopAsync();
        }

        private void HandleTelemetryZooEntityUpdate(TelemetryZooEntityUpdateRequested update)
        {
            try
            {
                // Requests for devices that are not Lens desktop applications are dropped without
                // a log entry.
                if (!ApplicationInfoProvider.IsLensDesktopApplication(update.DeviceId, keyDatabase))
                {
                    return;
                }

                SendZooEntityUpdate(update);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error sending Zoo entity update for telemetry settings");
            }
        }

        private void SendZooEntityUpdate(TelemetryZooEntityUpdateRequested update)
        {
            // Both settings are marked mutable and readable; ReportsEnabled is a nullable bool
            // offered as the string options "true" and "false", while ReportsServer is free text
            // with an empty option list.
            var managementSchema = new ManagementSchema
            {
                ReportsEnabled = new BaseBoolProperty
                {
                    Data = new PropertyData<bool?>
                    {
                        Value = update.ReportsEnabled,
                        Mutable = true,
                        Readable = true,
                        Constraints = new ConstraintsData
                        {
                            Options = ["true", "false"]
                        }
                    }
                },
                ReportsServer = new BaseStringProperty
                {
                    Data = new PropertyData<string>
                    {
                        Value = update.ReportsServer,
                        Mutable = true,
                        Readable = true,
                        Constraints = new ConstraintsData
                        {
                            Options = []
                        }
                    }
                }
            };

            // The entity id is the device id lowercased, so "DEV-01" becomes "dev-01"; a null
            // DeviceId would throw here and be logged by the catch in
            // HandleTelemetryZooEntityUpdate.
            var zooEntityUpdate = new DeviceZooEntityUpdateData
            {
                EntityId = update.DeviceId.ToLower(),
                Data = new Data
                {
                    Com = new Com
                    {
                        Poly = new Poly
                        {
                            ManagementSchema = managementSchema
                        }
                    }
                }
            };

            logger.LogInformation("Sending zoo entity update with telemetry settings for device: {DeviceId}", update.DeviceId);

            lensMessageSender.SendZooEntityUpdateMessage(zooEntityUpdate);
        }
    }
}
