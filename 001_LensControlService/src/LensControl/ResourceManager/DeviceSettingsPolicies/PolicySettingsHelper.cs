/*
 * Turns any policy object into a string-to-string map by reading its public properties through
 * reflection and keeping only the non-null string values. Each value is keyed by its
 * SettingNameAttribute name, or by the property name when there is no such attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.DeviceSettingsPolicies.DataModel {
    public sealed class PolicySettingsHelper {
        public object policy;
        /// <summary>
        /// Created once: each GetPropertiesMap call writes into and returns this same dictionary,
        /// so entries from earlier calls remain.
        /// </summary>
        readonly Dictionary<string, string> mapPolicyProperties;

        public PolicySettingsHelper(object incomingPolicy) {
            policy = incomingPolicy;
            mapPolicyProperties = new Dictionary<string, string>();
        }

        public Dictionary<string, string> GetPropertiesMap() {
            PropertyInfo[] policyProperties = policy?.GetType().GetProperties();
            // With a null policy the map comes back unchanged, which is empty on the first call.
            if (policyProperties == null) {
                return mapPolicyProperties;
            }

            foreach (PropertyInfo property in policyProperties) {
                var strValue = property.GetValue(policy, null) as string;
                // Properties of other types and null strings are skipped, so an int property never
                // appears in the map.
                if (strValue == null) {
                    continue;
                }

                var requestedForAttribution = property.GetCustomAttributes(typeof(SettingNameAttribute), true)
                    .OfType<SettingNameAttribute>().FirstOrDefault();
                // An attribute name starting with '_' falls back to the property name. When two
                // properties give the same key, the later one overwrites the earlier.
                if (requestedForAttribution != null && !requestedForAttribution.Name.StartsWith('_')) {
                    mapPolicyProperties[requestedForAttribution.Name] = strValue;
                } else {
                    mapPolicyProperties[property.Name] = strValue;
                }
            }

            return mapPolicyProperties;
        }
    }
}
