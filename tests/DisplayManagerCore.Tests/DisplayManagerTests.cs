/*
 * Checks DisplayManager end to end against virtual monitors. It covers listing displays and their
 * settings, sets that reach the monitor's VCP values or its camera, refused values, attach and
 * detach, changes made on the monitor itself, factory reset, firmware update and the power
 * schedule. Each test builds its own rig, whose disposal shuts the manager down. Events are
 * checked by taking a mark before the action and waiting for a matching event after it. Reads of
 * the monitor's own values show what reached it, and GetDisplaySetting shows what the manager
 * reports.
 */
using IXVEVO.ExternalDisplayControl;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Tests;

public class DisplayManagerTests
{
    private const string Serial = "CNC2340ABC";
    private const string OtherSerial = "CNK1120XYZ";

    /// <summary>
    /// One monitor has a camera and the other has none, so camera settings can be checked both
    /// present and absent.
    /// </summary>
    private static VirtualMonitor Monitor() => VirtualMonitor.Sample(Serial, "HP E27m G4", withCamera: true);

    private static VirtualMonitor OtherMonitor() => VirtualMonitor.Sample(OtherSerial, "HP E24 G5", withCamera: false);

    /// <summary>
    /// Equals compares the boxed values, so an int 80 matches only an int 80, not the string "80".
    /// </summary>
    private static bool IsUpdate(CallbackEvent e, string name, object value) =>
        e.Command == CallBackCommand.EVENT_SETTING_UPDATE && e.DisplaySetting?.Name == name && Equals(e.DisplaySetting.Value, value);

    [Fact]
    public void ListsTheDisplaysWithTheirSettingsAndTheirCamerasSettings()
    {
        using var rig = new DisplayManagerRig(Monitor(), OtherMonitor());
        var mark = rig.Mark;
        // Waiting for the second monitor's attach event shows that the enumeration has reached
        // both displays before they are listed.
        rig.Manager.Init();
        rig.WaitFor(mark, e => e.Command == CallBackCommand.EVENT_ATTACHED && e.DeviceId == OtherSerial);

        var display = rig.Manager.GetDisplays().Single(d => d.SerialNumber == Serial);
        Assert.Equal(("HP E27m G4", "0x03F0", "0x3B4C", "1.0.4"), (display.ProductName, display.VendorId, display.ProductId, display.FirmwareVersion));
        var settings = rig.Manager.GetDisplaySettings(Serial)!;
        var input = settings.Single(s => s.Name == "Display Input Source");
        Assert.Equal("HDMI 1", input.Value);
        Assert.Equal(new[] { "DisplayPort 1", "HDMI 1", "HDMI 2", "USB-C" }, input.DisplayMeta!.PossibleValues);
        Assert.Contains(settings, s => s.Name == "Display Camera Zoom" && Equals(s.Value, 100));
        // The monitor made without a camera lists no camera settings.
        Assert.DoesNotContain(rig.Manager.GetDisplaySettings(OtherSerial)!, s => s.Name == "Display Camera Zoom");
    }

    [Fact]
    public void ABrightnessSetReachesTheMonitorAndIsReportedWithThePowerItDraws()
    {
        var monitor = Monitor();
        using var rig = new DisplayManagerRig(monitor);
        var mark = rig.Mark;

        // The monitor's backlight value already holds 80 when the set returns, before any event is
        // awaited.
        Assert.True(rig.Manager.SetDisplaySetting(Serial, "Display Brightness", 80));

        Assert.Equal(80, monitor.Value(VCPMasterFunction.ImageControl_Backlight));
        rig.WaitFor(mark, e => IsUpdate(e, "Display Brightness", 80));
        // A second update event reports the power draw as text after the brightness change.
        rig.WaitFor(mark, e => IsUpdate(e, "Display Power Consumption", "24.0 W"));
    }

    [Fact]
    public void ASetOutsideTheFeaturesPossibleValuesIsRefused()
    {
        var monitor = Monitor();
        using var rig = new DisplayManagerRig(monitor);

        Assert.False(rig.Manager.SetDisplaySetting(Serial, "Display Input Source", "DisplayPort 2"));
        Assert.False(rig.Manager.SetDisplaySetting(Serial, "Display Brightness", 101));
        Assert.False(rig.Manager.SetDisplaySetting(Serial, "Display Volume Boost", true));

        // The monitor still holds its defaults, input HDMI 1 and backlight 50, so a refused set
        // writes nothing.
        Assert.Equal((int)VCPSubFunction.InputHDMI1, monitor.Value(VCPMasterFunction.InputSelection));
        Assert.Equal(50, monitor.Value(VCPMasterFunction.ImageControl_Backlight));
        Assert.Equal("HDMI 1", rig.Manager.GetDisplaySetting(Serial, "Display Input Source")!.Value);
    }

    [Fact]
    public void AttachAndDetachOfAMonitorRaiseTheirEvents()
    {
        using var rig = new DisplayManagerRig(Monitor());
        var mark = rig.Mark;

        // Attaching on the controls rather than the manager means the manager has to find the new
        // monitor by itself and raise EVENT_ATTACHED with its product name.
        rig.Controls.Attach(OtherMonitor());

        Assert.Equal("HP E24 G5", rig.WaitFor(mark, e => e.Command == CallBackCommand.EVENT_ATTACHED && e.DeviceId == OtherSerial).DisplayInfo.ProductName);
        Assert.Contains(rig.Manager.GetDisplays(), d => d.SerialNumber == OtherSerial);

        mark = rig.Mark;
        Assert.True(rig.Controls.Detach(OtherSerial));

        rig.WaitFor(mark, e => e.Command == CallBackCommand.EVENT_DETACHED && e.DeviceId == OtherSerial);
        // After the detach, the remaining monitor is also reported as attached, so both events are
        // awaited.
        rig.WaitFor(mark, e => e.Command == CallBackCommand.EVENT_ATTACHED && e.DeviceId == Serial);
        Assert.Equal(new[] { Serial }, rig.Manager.GetDisplays().Select(d => d.SerialNumber));
    }

    [Fact]
    public void AChangeOnTheMonitorsOwnMenuIsReported()
    {
        var monitor = Monitor();
        using var rig = new DisplayManagerRig(monitor);
        var mark = rig.Mark;

        // The change is made on the monitor side, so the update event shows that the manager
        // picked it up without being told.
        Assert.True(monitor.ChangeFromMenu(VCPMasterFunction.ImageControl_Contrast, 35));

        rig.WaitFor(mark, e => IsUpdate(e, "Display Contrast", 35));
        Assert.Equal(35, rig.Manager.GetDisplaySetting(Serial, "Display Contrast")!.Value);
        // The monitor's flag of new values is cleared once they are read.
        Assert.True(SpinWait.SpinUntil(() => monitor.Value(VCPMasterFunction.NewControlValue) == (int)VCPSubFunction.NoNewControlValue, 10000));
    }

    [Fact]
    public void AFactoryResetRestoresTheMonitorAndReportsItsValues()
    {
        var monitor = Monitor();
        using var rig = new DisplayManagerRig(monitor);
        Assert.True(rig.Manager.SetDisplaySetting(Serial, "Display Brightness", 90));
        // The mark is taken after the first set, so that set's update event cannot satisfy the
        // wait for 50.
        var mark = rig.Mark;

        Assert.True(rig.Manager.SetDisplaySetting(Serial, "Display Factory Reset", true));

        Assert.Equal(50, monitor.Value(VCPMasterFunction.ImageControl_Backlight));
        rig.WaitFor(mark, e => IsUpdate(e, "Display Brightness", 50));
    }

    [Fact]
    public void AFirmwareUpdateRunsAndIsReported()
    {
        var monitor = Monitor();
        // The monitor offers 1.1.0 while it reports 1.0.4, so the check finds an update.
        monitor.AvailableFirmwareVersion = "1.1.0";
        using var rig = new DisplayManagerRig(monitor);
        Assert.True(rig.Manager.CheckFirmwareUpdateAvailability(Serial, out var version));
        Assert.Equal("1.1.0", version);
        var mark = rig.Mark;

        Assert.True(rig.Manager.ExecuteFirmwareUpdate(Serial));

        rig.WaitFor(mark, e => e.Command == CallBackCommand.EVENT_FIRMWARE_UPDATE_STARTED && e.DeviceId == Serial);
        Assert.True(rig.WaitFor(mark, e => e.Command == CallBackCommand.EVENT_FIRMWARE_UPDATE_COMPLETED && e.DeviceId == Serial).Success);
        Assert.Equal("1.1.0", rig.Manager.GetDisplays().Single().FirmwareVersion);
        // Once the update is in, the same check finds nothing newer.
        Assert.False(rig.Manager.CheckFirmwareUpdateAvailability(Serial, out _));
    }

    [Fact]
    public void ACalibratedColorPresetDisablesTheContrast()
    {
        using var rig = new DisplayManagerRig(Monitor());
        // Contrast starts enabled, and picking a calibrated preset turns its Enable flag off.
        Assert.True(rig.Manager.GetDisplaySetting(Serial, "Display Contrast")!.DisplayMeta!.Enable);

        Assert.True(rig.Manager.SetDisplaySetting(Serial, "Display Traditional", "Calibrated: DCI-P3"));

        Assert.False(rig.Manager.GetDisplaySetting(Serial, "Display Contrast")!.DisplayMeta!.Enable);
    }

    [Fact]
    public void ACameraSettingGoesToTheDisplaysCamera()
    {
        var monitor = Monitor();
        using var rig = new DisplayManagerRig(monitor);

        Assert.True(rig.Manager.SetDisplaySetting(Serial, "Display Camera Zoom", 200));

        // The zoom lands in the camera's Zoom property, and the manager reads it back as the
        // setting's value.
        Assert.Equal(200, monitor.Camera!.Properties["Zoom"].CurrentValue);
        Assert.Equal(200, rig.Manager.GetDisplaySetting(Serial, "Display Camera Zoom")!.Value);
    }

    [Fact]
    public void APowerScheduleIsSetOnTheMonitorAndReadBack()
    {
        var monitor = Monitor();
        using var rig = new DisplayManagerRig(monitor);
        // The schedule is a compound setting: its value is a list of named sub-settings.
        var schedule = new List<DisplaySetting>
        {
            new() { Name = "Display Scheduler Action", Value = "Power Off" },
            new() { Name = "Display Scheduler Start Time", Value = "10:30PM" },
            new() { Name = "Display Scheduler Occurrence", Value = "Custom" },
            new() { Name = "Display Scheduler Days", Value = "MonWed" },
            new() { Name = "Display Scheduler End Date Time", Value = "2030-12-31" },
        };

        Assert.True(rig.Manager.SetDisplaySetting(Serial, "Display Power Scheduler", schedule));

        // The monitor stores the action, start time, occurrence and end date, then one entry per
        // selected day, so "MonWed" becomes Monday on and Wednesday on.
        Assert.Equal(new object[] { SchedulerAction.ONLY_POWER_OFF, "10:30PM", SchedulerOccurrence.CUSTOM, "2030-12-31", VCPSubFunction.SchedulerMondayOn, VCPSubFunction.SchedulerWednesdayOn },
            monitor.Schedule!.ToArray());
        // Reading back gives name-value pairs, and the occurrence and the days come back as the
        // strings that were set.
        var values = rig.Manager.GetDisplaySetting(Serial, "Display Power Scheduler")!.ValueCompound!.ToDictionary(s => s.Name, s => s.Value);
        Assert.Equal(("Custom", "MonWed"), (values["Display Scheduler Occurrence"], values["Display Scheduler Days"]));
    }
}
