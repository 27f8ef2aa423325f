using System.Collections.Concurrent;
using GalneRa.Services;
using GalneRa.Tools;
using Xunit;

namespace GalneRa.Tests;

public class CameraLoadingTests
{
    [Fact]
    public async Task Online_devices_are_activated_and_the_rest_go_to_the_second_list()
    {
        var activations = new ConcurrentDictionary<string, string>();
        using var server = new TestServer(async context =>
        {
            // The token request is answered first, before any device call.
            if (await TestServer.ReplyToken(context)) return;
            var path = context.Request.Url!.AbsolutePath;
            if (path.EndsWith("/GetDeviceList"))
            {
                // area3 gets an error code, and loading still finishes with the cameras of the
                // other areas.
                var body = context.Request.QueryString["areaId"] switch
                {
                    "area1" => "{\"ErrorCode\":0,\"Data\":[{\"DeviceId\":\"d1\",\"DeviceName\":\"Door\",\"Online\":true},{\"DeviceId\":\"d2\",\"DeviceName\":\"Yard\",\"Online\":false}]}",
                    "area2" => "{\"ErrorCode\":0,\"Data\":[{\"DeviceId\":\"d3\",\"DeviceName\":\"Gate\",\"Online\":true},{\"DeviceId\":\"d4\",\"DeviceName\":\"Hall\",\"Online\":true}]}",
                    _ => "{\"ErrorCode\":1}"
                };
                await TestServer.Reply(context, body);
                return;
            }
            if (path.EndsWith("/ActivateDevice"))
            {
                var request = Newtonsoft.Json.Linq.JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                var id = request["DeviceID"]!.ToString();
                activations[id] = request["pwd"] + "|" + request["typ"];
                // d3 is online but its activation is refused, so it must land in the second list.
                await TestServer.Reply(context, id == "d3"
                    ? "{\"ErrorCode\":\"74001\",\"Message\":\"device busy\"}"
                    : $"{{\"ErrorCode\":\"0\",\"Message\":\"127.0.0.1:{(id == "d1" ? 8554 : 9554)}\"}}");
            }
        });
        TestSettings.UseServer(server.Url);

        await CameraService.LoadAsync(new List<string> { "area1", "area2", "area3" });

        var online = GlobalData.Instance.CameraItems;
        // The online list keeps the server's order across areas and leaves out the camera whose
        // activation failed.
        Assert.Equal(new[] { "d1", "d4" }, online.Select(c => c.DeviceId));
        Assert.Equal(new[] { "d2", "d3" }, GlobalData.Instance.CameraItemsOut.Select(c => c.DeviceId));
        // Offline devices are never activated.
        Assert.False(activations.ContainsKey("d2"));

        var door = online[0];
        Assert.Equal("Door", door.CameraName);
        Assert.Equal("127.0.0.1:8554", door.Host);
        // Activation sends the generated RTSP password together with the type "aspen".
        Assert.Equal(door.RtspPwd + "|aspen", activations["d1"]);
        Assert.Matches("^[0-9]{10}$", door.RtspPwd);
        Assert.EndsWith("127.0.0.1:8554/live0.h265", door.Url1);
        Assert.EndsWith("127.0.0.1:8554/live1.h265", door.Url2);
        Assert.Equal("127.0.0.1", new PingUtility().ExtractIpAddressFromUri(door.Url1));
        // A camera without an address has an empty Url1 rather than null.
        Assert.Equal("", GlobalData.Instance.CameraItemsOut[0].Url1);
    }
}
