using System.Collections.Concurrent;
using GalneRa.Services;
using GalneRa.Tools;
using Xunit;

namespace GalneRa.Tests;

public class LoginAndSettingsTests
{
    [Fact]
    public async Task Login_keeps_the_token_and_sends_it_as_bearer_of_the_next_call()
    {
        var seen = new ConcurrentDictionary<string, string>();
        using var server = new TestServer(async context =>
        {
            // Only the token endpoint gets the form; every other path records the Authorization
            // header.
            if (context.Request.Url!.AbsolutePath == "/UserIdentity_v1/connect/token")
            {
                seen["form"] = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                await TestServer.Reply(context, "{\"access_token\":\"abc123\",\"expires_in\":3600}");
                return;
            }
            seen["auth"] = context.Request.Headers["Authorization"] ?? "";
            await TestServer.Reply(context, "{\"ErrorCode\":0}");
        });
        TestSettings.UseServer(server.Url);

        var (success, token, _) = await AuthService.Instance.LoginAsync("user1", "secret1");
        var (ok, result, _) = await AuthService.Instance.GetAsync("/Privira/BusinessAPI/V3.4/PC/CheckAHCPcStatus", "", "");

        Assert.True(success);
        Assert.Equal("abc123", token);
        // The login form carries login_name and password fields.
        Assert.Contains("login_name=user1", seen["form"]);
        Assert.Contains("password=secret1", seen["form"]);
        Assert.True(ok);
        Assert.Equal("{\"ErrorCode\":0}", result);
        Assert.Equal("Bearer abc123", seen["auth"]);
        // The expiry should be about now + 3600 s; 3000 leaves ten minutes of slack for a slow
        // run.
        Assert.True(AppConfig.TokenExpiry > DateTime.UtcNow.AddSeconds(3000));
    }

    [Fact]
    public async Task Refused_login_returns_the_servers_description_and_a_call_then_throws()
    {
        using var server = new TestServer(context =>
            TestServer.Reply(context, "{\"error\":\"invalid_grant\",\"error_description\":\"wrong password\"}", 400));
        TestSettings.UseServer(server.Url);

        var (success, token, error) = await AuthService.Instance.LoginAsync("user1", "bad");

        Assert.False(success);
        Assert.Null(token);
        Assert.Equal("wrong password", error);
        // After a refused login, a call throws with the server's description in its message.
        var thrown = await Assert.ThrowsAsync<Exception>(() => AuthService.Instance.GetAsync("/x", "user1", "bad"));
        Assert.Contains("wrong password", thrown.Message);
    }

    [Fact]
    public async Task Device_request_body_is_json_whatever_the_id_and_password()
    {
        var bodies = new ConcurrentQueue<string>();
        using var server = new TestServer(async context =>
        {
            bodies.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            await TestServer.Reply(context, "{\"ErrorCode\":0}");
        });
        TestSettings.UseServer(server.Url);

        Assert.True((await AuthService.Instance.PostAsyncS(server.Url + "/device", "1234", "pw1")).success);
        Assert.True((await AuthService.Instance.PostAsyncS(server.Url + "/device", "d1", "say \"hi\" \\o/")).success);

        bodies.TryDequeue(out var numeric);
        // A numeric id is sent as a JSON number in msgId: "1234" becomes 1234.
        Assert.Equal("{\"msgId\":1234,\"deviceId\":\"1234\",\"password\":\"pw1\"}", numeric);
        bodies.TryDequeue(out var text);
        var json = Newtonsoft.Json.Linq.JObject.Parse(text!);
        // A non-numeric id stays a string, and quotes and backslashes in the password are escaped.
        Assert.Equal("d1", (string?)json["msgId"]);
        Assert.Equal("d1", (string?)json["deviceId"]);
        Assert.Equal("say \"hi\" \\o/", (string?)json["password"]);
    }

    [Fact]
    public void Remembered_password_reads_back_after_a_restart()
    {
        TestSettings.Start();
        var crypto = new AesCrypto("AES_KEY_PLACEHOLDER");
        // Nothing stored yet: the log-in window decrypts "" on load when the box was ticked.
        Assert.Equal("", crypto.Decrypt(AppConfig.CachePwd));

        AppConfig.CachePwdChecked = true;
        AppConfig.CacheLogin = "user1";
        AppConfig.CachePwd = crypto.Encrypt("secret1");
        // Reading both files again stands in for a restart.
        AppConfig.Load();

        Assert.True(AppConfig.CachePwdChecked);
        Assert.Equal("user1", AppConfig.CacheLogin);
        // The stored value is the encrypted text, not the password.
        Assert.NotEqual("secret1", AppConfig.CachePwd);
        // A new AesCrypto with the same key decrypts it, so the key alone is enough.
        Assert.Equal("secret1", new AesCrypto("AES_KEY_PLACEHOLDER").Decrypt(AppConfig.CachePwd));
        // The shipped defaults still stand under what the user saved.
        Assert.Equal("vlc", AppConfig.VideoType);
    }

    [Fact]
    public void Manager_gives_one_instance_per_channel_and_a_new_one_on_renew()
    {
        int made = 0;
        var manager = new LibVLCManager(() => { made++; return Vlc.Create(); });

        var first = manager.GetInstanceForChannel(0, false);
        Assert.Same(first, manager.GetInstanceForChannel(0, false));
        Assert.NotSame(first, manager.GetInstanceForChannel(1, false));

        // Renewing channel 0 disposes the old instance and replaces it, as the next two lines
        // check.
        var renewed = manager.GetInstanceForChannel(0, true);
        Assert.NotSame(first, renewed);
        Assert.Same(renewed, manager.GetInstanceForChannel(0, false));
        Assert.Throws<ObjectDisposedException>(() => first.CreateMediaPlayer());
        // Three instances were made: channel 0, channel 1 and the renewed channel 0.
        Assert.Equal(3, made);
    }
}
