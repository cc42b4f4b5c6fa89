/*
 * Checks how CwResponse serializes its Reply, which can hold different reply types, with
 * System.Text.Json. A single DeviceSetting is written as the reply object itself and read back as
 * a DeviceSetting. A reply holding a settings array is read back as a ReplyList and written again
 * in the same shape.
 */
using System.Text.Json;
using DisplayManagerMessaging;

namespace DisplayManagerCore.Tests;

public class ReplyConverterTests
{
    [Fact]
    public void ASettingReplyIsWrittenAsTheReplyObjectAndReadBack()
    {
        var response = new CwResponse
        {
            Command = "get_setting",
            Successful = true,
            Reply = new DeviceSetting { Name = "Display Brightness", Type = "int", Value = 80, ValueInt = 80 },
        };

        var json = JsonSerializer.Serialize(response);

        using (var document = JsonDocument.Parse(json))
        {
            // The JSON property names are lower-case ("reply", "name", "value"), so they are read
            // by those names.
            var reply = document.RootElement.GetProperty("reply");
            Assert.Equal("Display Brightness", reply.GetProperty("name").GetString());
            Assert.Equal(80, reply.GetProperty("value").GetInt32());
        }
        var setting = Assert.IsType<DeviceSetting>(JsonSerializer.Deserialize<CwResponse>(json)!.Reply);
        Assert.Equal(("Display Brightness", 80), (setting.Name, setting.Value));
    }

    [Fact]
    public void ASettingsListReplyIsReadBackAsAList()
    {
        var json = "{\"command\":\"get_settings\",\"reply\":{\"settings\":[{\"name\":\"Display Input Source\",\"type\":\"enum\",\"value\":\"USB-C\"}]}}";

        var list = Assert.IsType<ReplyList>(JsonSerializer.Deserialize<CwResponse>(json)!.Reply);

        Assert.Equal("USB-C", Assert.Single(list.DeviceSettings!).Value);
        // The substring shows the list is written back under reply.settings as an array of
        // objects, the same shape it was read from.
        Assert.Contains("\"reply\":{\"settings\":[{", JsonSerializer.Serialize(new CwResponse { Reply = list }));
    }
}
