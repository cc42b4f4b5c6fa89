using System.Diagnostics;
using CallControl.Services.LcsConnection;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging.Abstractions;

namespace CallControlApp.Tests.Services;

/// <summary>
/// The app's link to the Lens Control Service: it registers on each connection, and keeps the call events and the
/// in-call state that it could not send until the service has registered it again.
/// </summary>
public class LcsClientServiceTests
{
    [Fact]
    public void CallEventsAndInCallStateSentWhileDisconnectedFollowTheNextRegistration()
    {
        var link = new ServiceLink();
        var service = new LcsClientService(NullLogger<LcsClientService>.Instance, link, "RenvaBex");
        service.Start();
        link.Connect();
        // Connecting alone sends exactly one RegisterClient, named "<name>_<session id>_<process
        // id>".
        var register = Assert.IsType<RegisterClient>(Assert.Single(link.Sent));
        using var app = Process.GetCurrentProcess();
        Assert.Equal($"RenvaBex_{app.SessionId}_{app.Id}", register.Name);
        Assert.Contains(nameof(DeviceList), register.Subscriptions);
        link.Sent.Clear();

        link.Disconnect();
        // 52 call events against a limit of 50: events 0 and 1 are dropped, leaving "2" through
        // "51".
        for (var i = 0; i < 52; i++)
        {
            service.SendCallEvent(new CallEvent { CallEventInfo = new CallEventInfo { CallId = $"{i}" } });
        }

        service.SendInCallState(true);
        link.Connect();
        // Until ClientRegistered arrives, only the registration goes out; the held events still
        // wait.
        Assert.IsType<RegisterClient>(Assert.Single(link.Sent));
        link.Deliver(new ClientRegistered());

        // At most 50 call events wait: the oldest are dropped.
        var callIds = link.Sent.OfType<CallEvent>().Select(e => e.CallEventInfo!.CallId);
        Assert.Equal(Enumerable.Range(2, 50).Select(i => $"{i}"), callIds);
        // The in-call state is sent after the held call events, last of all.
        Assert.True(Assert.IsType<InCall>(link.Sent[^1]).IsInCall);
    }
}
