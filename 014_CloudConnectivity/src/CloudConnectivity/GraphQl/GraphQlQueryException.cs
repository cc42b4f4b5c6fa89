using System;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// Represents the GraphQlQueryException class.
/// </summary>
public sealed class GraphQlQueryException : Exception
{
    /// <summary>
    /// Initializes a new instance of the GraphQlQueryException class.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="innerException"></param>
    public GraphQlQueryException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
