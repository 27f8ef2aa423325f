using System.Collections.Concurrent;
using GalneRa.Services;
using GalneRa.Tools;
using Xunit;

namespace GalneRa.Tests;

public class SettingsAndStorageTests
{
    [Fact]
    public async Task Todays_log_is_uploaded_to_the_address_the_server_gives()
    {
        var received = new ConcurrentDictionary<string, byte[]>();
        // Set only after the server starts, because its address is known only then; the handler
        // reads it when a request arrives.
        string? serverUrl = null;
        using var server = new TestServer(async context =>
        {
            // Token requests are answered first, so later branches see only upload traffic.
            if (await TestServer.ReplyToken(context)) return;
            if (context.Request.Url!.AbsolutePath.EndsWith("/GetPUTS3Url"))
            {
                received["fileName"] = System.Text.Encoding.UTF8.GetBytes(context.Request.QueryString["fileName"] ?? "");
                // The returned upload address points back at this server, so the uploader's PUT is
                // captured below.
                await TestServer.Reply(context, $"{{\"ErrorCode\":0,\"Message\":\"{serverUrl}/bucket/log\"}}");
                return;
            }
            if (context.Request.HttpMethod == "PUT")
            {
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                received["put"] = body.ToArray();
                await TestServer.Reply(context, "");
            }
        });
        serverUrl = server.Url;
        TestSettings.UseServer(server.Url);
        AppConfig.CacheLogin = "user1";
        // A unique marker makes sure today's log file exists and holds a fresh line.
        new LoggerService().Info("upload marker " + Guid.NewGuid());

        await new S3DirectUploader().UploadFileAsync();

        var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalneRa", "logs", DateTime.Today.ToString("yyyy-MM-dd") + ".log");
        Assert.Equal($"user1_{DateTime.Today:yyyy-MM-dd}.log", System.Text.Encoding.UTF8.GetString(received["fileName"]));
        Assert.Equal(File.ReadAllBytes(logFile), received["put"]);
        Assert.Contains("[INFO] upload marker", File.ReadAllText(logFile));
    }

    [Fact]
    public void The_chosen_recording_folder_is_used_after_the_settings_are_read_again()
    {
        TestSettings.Start();
        var defaultPath = RecordingPathHelper.GetPath();
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "GalneRa"), defaultPath);

        var chosen = Path.Combine(Temp.Dir(), "records");
        AppConfig.RecordingPath = chosen;
        AppConfig.Load();

        Assert.Equal(chosen, RecordingPathHelper.GetPath());
        // Nothing in the test creates "records", so reading the path must create the folder.
        Assert.True(Directory.Exists(chosen));
    }
}
