/*
 * Callback signature that receives an internal event together with a uint handle.
 */
namespace CallControlSDK;

public delegate void InternalEventHandlerDelegate(InternalEvent internalEvent, uint handle);
