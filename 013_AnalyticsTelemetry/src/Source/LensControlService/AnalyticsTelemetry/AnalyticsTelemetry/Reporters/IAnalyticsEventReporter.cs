/*
 * Contract for a reporter that decides whether an event yields an analytics report.
 */
using LensControlService.Events;

namespace LensControlService.AnalyticsTelemetry.Reporters;

public interface IAnalyticsEventReporter<in T>
    where T : IEvent
{
    bool CanReportOnEvent(T reportableEvent, out LensAnalyticsReport? body);
}
