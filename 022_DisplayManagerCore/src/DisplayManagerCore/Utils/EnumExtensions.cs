using System.ComponentModel;
using System.Reflection;

namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Reads the <see cref="DescriptionAttribute"/> labels of enum members.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Gets the description of an enum member.
        /// </summary>
        /// <returns>True if the member has a description.</returns>
        public static bool TryGetDescription(this Enum value, out string description)
        {
            var attribute = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            description = attribute?.Description ?? string.Empty;
            return attribute != null;
        }

        /// <summary>
        /// Gets the enum member whose description is the given text (in any case), or the fallback.
        /// </summary>
        public static T GetEnumFromDescription<T>(string description, T fallback) where T : struct, Enum
        {
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                if (value.TryGetDescription(out var text) && string.Equals(text, description?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            return fallback;
        }
    }
}
