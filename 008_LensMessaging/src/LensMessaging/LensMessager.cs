using System;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging;

public delegate void SendingMessageFailedHandler(ILensMessage message, Exception ex);
