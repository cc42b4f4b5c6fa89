/*
 * Holds a fixed catalog of six supported softphones, each described by plugin GUID, id, display
 * name, process names and process type. A registry instance is configured with a subset of that
 * catalog, or with all of it by default. Any descriptor outside the catalog causes an
 * ArgumentException at construction. Lookups by process name, plugin GUID or process type search
 * only the configured list and return either the first match or a failure message.
 */
using CallControl.Utilities;

namespace CallControl.Softphones
{
    public class SoftphonesRegistry : ISoftphonesRegistry
    {
        private static readonly SoftphoneDescriptor AvayaOneXAgent = new(
            PluginGuid.AVAYA_ONE_X_AGENT,
            PluginId.AVAYA_ONE_X_AGENT,
            "Avaya one-X Agent",
            ["OneXAgentUI"],
            SoftphoneProcessType.AvayaOneXAgent);

        private static readonly SoftphoneDescriptor AvayaWorkplace = new(
            PluginGuid.AVAYA_WORKPLACE,
            PluginId.AVAYA_WORKPLACE,
            "Avaya IX Workplace",
            ["Avaya IX Workplace", "Avaya Workplace", "Avaya IX Workpl"],
            SoftphoneProcessType.AvayaWorkplace);

        private static readonly SoftphoneDescriptor Jabber = new(
            PluginGuid.JABBER,
            PluginId.JABBER,
            "Cisco Jabber",
            ["CiscoJabber"],
            SoftphoneProcessType.Jabber);

        private static readonly SoftphoneDescriptor Teams = new(
            PluginGuid.TEAMS,
            PluginId.TEAMS,
            "Microsoft Teams",
            ["ms-teams", "msteams", "Teams"],
            SoftphoneProcessType.Teams);

        private static readonly SoftphoneDescriptor Webex = new(
            PluginGuid.WEBEX,
            PluginId.WEBEX,
            "Webex",
            ["Webex", "CiscoCollabHost"],
            SoftphoneProcessType.Webex);

        private static readonly SoftphoneDescriptor Zoom = new(
            PluginGuid.ZOOM,
            PluginId.ZOOM,
            "Zoom",
            ["Zoom", "zoom.us"],
            SoftphoneProcessType.Zoom);

        /// <summary>
        /// Static initializers run in textual order, so this list must stay below the six
        /// descriptor fields. Placed above them, it would be filled with null entries.
        /// </summary>
        private static readonly IReadOnlyList<SoftphoneDescriptor> AllSupportedSoftphones =
        [
            AvayaOneXAgent,
            AvayaWorkplace,
            Jabber,
            Teams,
            Webex,
            Zoom
        ];

        private readonly IReadOnlyList<SoftphoneDescriptor> configuredSoftphones;

        /// <summary>
        /// Creates a new instance of the softphones registry with default softphone plugin GUIDs.
        /// </summary>
        public SoftphonesRegistry() : this(AllSupportedSoftphones)
        {
        }

        /// <summary>
        /// Turns process types into catalog descriptors. Distinct drops repeats and keeps the
        /// first-seen order, so [Zoom, Teams, Zoom] yields the Zoom and Teams descriptors. A type
        /// with no catalog entry throws. The result can be passed to the descriptor constructor.
        /// </summary>
        public static IReadOnlyList<SoftphoneDescriptor> CreateFromProcessTypes(IEnumerable<SoftphoneProcessType> processTypes)
        {
            var normalized = processTypes.Distinct();
            var descriptors = new List<SoftphoneDescriptor>();

            foreach (var processType in normalized)
            {
                var descriptor = AllSupportedSoftphones.FirstOrDefault(d => d.ProcessType == processType);
                if (descriptor == null)
                {
                    throw new ArgumentException(
                        $"Process type '{processType}' is not a supported softphone. " +
                        $"Update {nameof(SoftphonesRegistry)} to introduce the new softphone before injecting it into the registry.",
                        nameof(processTypes));
                }

                descriptors.Add(descriptor);
            }

            return descriptors;
        }

        /// <summary>
        /// Creates a new instance of the softphones registry with custom descriptors (useful for testing).
        /// </summary>
        public SoftphonesRegistry(IEnumerable<SoftphoneDescriptor> descriptors)
        {
            // The input is copied into a new list, so later changes to the caller's collection do
            // not change the registry. An empty input gives a registry in which every lookup
            // fails.
            var list = new List<SoftphoneDescriptor>();
            list.AddRange(descriptors);
            configuredSoftphones = list.AsReadOnly();

            // Validate that all provided descriptors are from our supported set
            var unsupported = configuredSoftphones.FirstOrDefault(d => !Enumerable.Contains(AllSupportedSoftphones, d));
            if (unsupported != null)
            {
                throw new ArgumentException(
                        $"Descriptor '{unsupported.PluginName}' (GUID: {unsupported.PluginGuid}) is not a supported softphone. " +
                        $"Update {nameof(SoftphonesRegistry)} to introduce the new softphone before injecting it into the registry.",
                        nameof(descriptors));
            }
        }

        public IReadOnlyList<SoftphoneDescriptor> GetSoftphonesDescriptors()
        {
            return configuredSoftphones;
        }

        public Result<SoftphoneDescriptor, string> FindSoftphoneDescriptor(string softphoneProcessName)
        {
            if (string.IsNullOrEmpty(softphoneProcessName))
                return "Softphone process name cannot be null or empty";

            // Names match ignoring case, so "TEAMS" finds the Teams descriptor through its "Teams"
            // entry. If two configured descriptors shared a name, the one earlier in the list
            // would win.
            var descriptor = configuredSoftphones.FirstOrDefault(d => d.ProcessNames.Any(n =>
                string.Equals(n, softphoneProcessName, StringComparison.OrdinalIgnoreCase)));
            if (descriptor != null)
                return descriptor;

            return "No softphone registered for softphone process name '" + softphoneProcessName + "'";
        }

        public Result<SoftphoneDescriptor, string> FindSoftphoneDescriptor(Guid softphonePluginGuid)
        {
            var descriptor = configuredSoftphones.FirstOrDefault(d => d.PluginGuid == softphonePluginGuid);
            if (descriptor != null)
                return descriptor;

            return $"No softphone registered for softphone plugin GUID '{softphonePluginGuid}'";
        }

        public Result<SoftphoneDescriptor, string> FindSoftphoneDescriptor(SoftphoneProcessType softphoneProcessType)
        {
            // A type that is in the catalog but not configured in this instance still returns the
            // failure message.
            var descriptor = configuredSoftphones.FirstOrDefault(d => d.ProcessType == softphoneProcessType);
            if (descriptor != null)
                return descriptor;

            return $"No softphone registered for softphone process type '{softphoneProcessType}'";
        }
    }
}
