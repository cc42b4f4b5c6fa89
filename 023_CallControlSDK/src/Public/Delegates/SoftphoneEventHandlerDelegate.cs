/*
 * Callback signature that receives a public SDK event together with a uint handle.
 */
namespace CallControlSDK;

public delegate void SoftphoneEventHandlerDelegate(SdkEvent sdkEvent, uint handle);
