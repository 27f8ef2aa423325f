using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalneRa.Services;
using LibVLCSharp.Shared;
using Xunit;

// The app keeps its settings, token and cameras in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalneRa.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 that hands each request to the test's handler.
/// </summary>
sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public TestServer(Func<HttpListenerContext, Task> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    try { await handle(context); }
                    catch { }
                    finally { try { context.Response.Close(); } catch { } }
                });
            }
        });
    }

    public static async Task Reply(HttpListenerContext context, string body, int status = 200)
    {
        context.Response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// Answers the identity server's token call, so the app logs in before other calls.
    /// </summary>
    public static async Task<bool> ReplyToken(HttpListenerContext context)
    {
        if (context.Request.Url!.AbsolutePath != "/UserIdentity_v1/connect/token") return false;
        await Reply(context, "{\"access_token\":\"token-1\",\"expires_in\":3600}");
        return true;
    }

    /// <summary>
    /// Serves a file as a live source would: in chunks spread over about twelve seconds.
    /// </summary>
    public static TestServer Paced(string file) => new(async context =>
    {
        var bytes = File.ReadAllBytes(file);
        context.Response.ContentType = "video/mp2t";
        context.Response.SendChunked = true;
        int chunk = bytes.Length / 120 + 1;
        for (int offset = 0; offset < bytes.Length; offset += chunk)
        {
            await context.Response.OutputStream.WriteAsync(bytes.AsMemory(offset, Math.Min(chunk, bytes.Length - offset)));
            await context.Response.OutputStream.FlushAsync();
            await Task.Delay(100);
        }
    });

    public void Dispose() => _listener.Close();
}

static class TestSettings
{
    /// <summary>
    /// Points AppConfig at a fresh user settings file holding the given values, as if the app had
    /// started with it, and drops any token so the next call logs in again.
    /// </summary>
    public static void Start(string json = "{}")
    {
        AppConfig.UserFile = Path.Combine(Temp.Dir(), "usersettings.json");
        File.WriteAllText(AppConfig.UserFile, json);
        AppConfig.Load();
        AppConfig.Token = null;
    }

    public static void UseServer(string url) =>
        Start($"{{\"WebApiHost\":\"{url}\",\"WebBApiHost\":\"{url}\",\"TimeoutSeconds\":10}}");
}

static class Temp
{
    public static string Dir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "galnera-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>
/// A short H.264 clip with sound made by Debian's ffmpeg, as a file and as an MPEG-TS stream.
/// </summary>
static class TestMedia
{
    private static readonly Lazy<string> _dir = new(() =>
    {
        var dir = Temp.Dir();
        Run("ffmpeg", "-v error -f lavfi -i testsrc=duration=12:size=320x240:rate=25 -f lavfi -i sine=duration=12 " +
            "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -shortest " + Path.Combine(dir, "clip.mp4"));
        Run("ffmpeg", $"-v error -i {Path.Combine(dir, "clip.mp4")} -c copy {Path.Combine(dir, "clip.ts")}");
        return dir;
    });

    public static string Clip => Path.Combine(_dir.Value, "clip.mp4");
    public static string ClipTs => Path.Combine(_dir.Value, "clip.ts");

    /// <summary>
    /// The file's duration in seconds; ffprobe fails on a file that was not closed whole.
    /// </summary>
    public static double Duration(string file) =>
        double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 {file}"), CultureInfo.InvariantCulture);

    private static string Run(string program, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{program} {args}: {error}");
        return output.Trim();
    }
}

static class Vlc
{
    private static readonly Lazy<bool> _core = new(() => { Core.Initialize(); return true; });

    /// <summary>
    /// A LibVLC as App builds them, without a window or a sound card.
    /// </summary>
    public static LibVLC Create(params string[] options)
    {
        _ = _core.Value;
        return new LibVLC(options.Concat(new[] { "--vout=dummy", "--aout=dummy", "--quiet" }).ToArray());
    }
}
