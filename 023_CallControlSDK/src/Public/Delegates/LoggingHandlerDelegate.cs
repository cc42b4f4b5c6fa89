/*
 * Callback signature that receives one log message as a string.
 */
namespace CallControlSDK;

public delegate void LoggingHandlerDelegate(string message);
