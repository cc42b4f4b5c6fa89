/*
 * Callback signature that receives only a public SDK event, with no handle.
 */
namespace CallControlSDK;

public delegate void EventHandlerDelegate(SdkEvent sdkEvent);
