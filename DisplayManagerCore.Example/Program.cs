// DisplayManagerCore over the monitor-control kit's stand-in (two virtual monitors in memory): lists the
// displays and their settings, sets a brightness and an input source, prints the events that follow, and
// disposes the manager.
using System.Collections;
using DisplayManagerCore;
using IXVEVO.ExternalDisplayControl;

var controls = new DisplayControlsV2();
var manager = new DisplayManager(controls, stateEventProcessingDelay: 500);
// The handler is attached before Init, so events raised during start-up are printed too.
manager.EventHandler += e => Console.WriteLine($"event {e.Command} {e.DeviceId}" +
    (e.DisplaySetting != null ? $": {e.DisplaySetting.Name} = {Format(e.DisplaySetting.Value)}" : "") +
    (e.DisplayInfo != null ? $": {e.DisplayInfo.ProductName}, firmware {e.DisplayInfo.FirmwareVersion}" : ""));
manager.Init();
// Pauses for the same 500 given as stateEventProcessingDelay before the displays are read.
Thread.Sleep(500);

foreach (var display in manager.GetDisplays())
{
    Console.WriteLine($"{display.ProductName} (serial {display.SerialNumber}, vendor {display.VendorId}, product {display.ProductId}, firmware {display.FirmwareVersion})");
    // A display whose settings come back null prints no settings lines.
    foreach (var setting in manager.GetDisplaySettings(display.SerialNumber) ?? new List<DisplaySetting>())
    {
        var meta = setting.DisplayMeta;
        // Possible values win over a range. For example, a setting with RangeMin 0 and RangeMax
        // 100 and no possible values prints " [0..100]".
        var range = meta?.PossibleValues?.Count > 0 ? $" [{string.Join(" | ", meta.PossibleValues)}]"
            : meta?.RangeMax != null ? $" [{meta.RangeMin}..{meta.RangeMax}]" : "";
        Console.WriteLine($"  {setting.Name} ({setting.Type}) = {Format(setting.Value ?? setting.ValueCompound)}{range}");
    }
}

var serialNumber = manager.GetDisplays()[0].SerialNumber;
Console.WriteLine($"set Display Brightness of {serialNumber} to 80: {manager.SetDisplaySetting(serialNumber, "Display Brightness", 80)}");
Console.WriteLine($"set Display Input Source of {serialNumber} to USB-C: {manager.SetDisplaySetting(serialNumber, "Display Input Source", "USB-C")}");
// The pause lets the events caused by the two sets print before Dispose.
Thread.Sleep(1500);

manager.Dispose();
Console.WriteLine("disposed");

// Order matters: string is matched before IEnumerable, which it also is. Collections of
// DisplaySetting are matched before the general case, so compound values print as nested name =
// value pairs.
static string Format(object? value) => value switch
{
    null => "(none)",
    string text => text,
    IEnumerable<DisplaySetting> settings => "{ " + string.Join(", ", settings.Select(s => $"{s.Name} = {Format(s.Value ?? s.ValueCompound)}")) + " }",
    IEnumerable items => string.Join(", ", items.Cast<object>()),
    _ => value.ToString() ?? "",
};
