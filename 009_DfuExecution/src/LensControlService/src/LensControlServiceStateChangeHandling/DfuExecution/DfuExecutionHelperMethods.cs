using System;
using System.Linq;
using System.Security.Cryptography;
using LensControlService.LensServiceApi.Messages;
using Utilities = LensControlService.Utilities;
namespace LensControlService.DfuExecution;

public sealed class DfuExecutionHelperMethods
{
    /// <summary>
    /// Converts a string representing seconds into a TimeSpan object.
    /// </summary>
    /// <param name="secondsInput">The input string representing seconds.</param>
    /// <returns>A TimeSpan object representing the equivalent time.</returns>
    /// <exception cref="Exception">Thrown when the input string cannot be parsed into an integer.</exception>
    public static TimeSpan ConvertSecondsToTime(string secondsInput)
    {
        // An integer input is split into whole hours, minutes and seconds, e.g. "3725" gives 1 h 2
        // min 5 s; hours above 23 stay in the hours field.
        if (int.TryParse(secondsInput, out int inputInSeconds))
        {
            // Calculate hours, minutes, and seconds from the total seconds.
            int hours = inputInSeconds / 3600;
            int remainingSeconds = inputInSeconds % 3600;
            int minutes = remainingSeconds / 60;
            int seconds = remainingSeconds % 60;
            return new TimeSpan(0, hours, minutes, seconds);
        } else if (TimeSpan.TryParse(secondsInput, out var tempTimespan))
        {
            // If parsing as TimeSpan is successful, return it.
            return tempTimespan;
        }
        // Reached only when the input is neither an integer nor a TimeSpan.
        throw new Exception($"Error parsing seconds to time, input value: {secondsInput}");
    }
}
