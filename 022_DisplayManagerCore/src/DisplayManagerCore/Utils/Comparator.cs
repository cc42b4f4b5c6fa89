namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Compares feature values, including the setting lists of compound features.
    /// </summary>
    public static class Comparator
    {
        /// <summary>
        /// Returns whether two feature values are the same. Setting lists are the same when they hold the
        /// same names with the same values, in any order.
        /// </summary>
        public static bool AreValuesEqual(object? first, object? second)
        {
            if (first is IEnumerable<DisplaySetting> firstSettings && second is IEnumerable<DisplaySetting> secondSettings)
            {
                var left = firstSettings.ToList();
                var right = secondSettings.ToList();
                return left.Count == right.Count &&
                    left.All(l => right.Any(r => r.Name == l.Name && AreValuesEqual(l.Value, r.Value)));
            }
            return Equals(first, second);
        }
    }
}
