/*
 * Checks how the GSPro scene shows the app version compared with a config server's answer. Each
 * Harness points the config URL at a port where nothing listens. Passing a body instead starts a
 * one-shot local HTTP server and overrides that URL, which has to happen before Load so the scene
 * picks it up. The last test calls VersionChecker.NeedUpdate directly, without a player.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Velsalio.Services;
using Xunit;

public class VersionTests
{
    private static Harness Start(string configBody)
    {
        var run = new Harness();
        // Null keeps the unreachable URL, which exercises the error path.
        if (configBody != null)
        {
            Environment.SetEnvironmentVariable(Scenes.k_ConfigUrlVariable, Serve(configBody));
        }
        run.Player.Load("GSPro");
        run.Until(() => run.Find<TMP_Text>("Version text").text.Length > 0);
        return run;
    }

    /// <summary>
    /// A config server on this machine that answers one request with the body.
    /// </summary>
    private static string Serve(string body)
    {
        // Port 0 lets the system pick a free port, and the returned URL reads that port back from
        // the bound endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(async () =>
        {
            using (var client = await listener.AcceptTcpClientAsync())
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                // Reads and discards request lines up to the blank line that ends the headers; any
                // request body is left unread.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                // Content-Length uses body.Length because each character becomes one ASCII byte,
                // so the character count equals the byte count.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                await stream.WriteAsync(answer, 0, answer.Length);
            }
            // The listener stops after one answer, so only a single request is ever served.
            listener.Stop();
        });
        return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/v1/config";
    }

    private static void AssertShowsAppVersion(Harness run)
    {
        // The no-update state is plain text prefixed with v, a black colour and a button that
        // cannot be clicked.
        Assert.Equal("v" + Application.version, run.Find<TMP_Text>("Version text").text);
        Assert.Equal(Color.black, run.Find<TMP_Text>("Version text").color);
        Assert.False(run.Find<Button>("Version").interactable);
    }

    [Fact]
    public void WithNoConfigServerTheErrorIsLoggedAndTheAppVersionShown()
    {
        using (var run = Start(null))
        {
            AssertShowsAppVersion(run);
            Assert.Contains("Get server version error", File.ReadAllText(Path.Combine(run.Folder, "Player.log")));
        }
    }

    [Fact]
    public void ANewerServerVersionIsNamedAndOpensTheStorePage()
    {
        // Appending .1 adds one more part, which NeedUpdate treats as newer; for example, 1.2
        // becomes 1.2.1.
        string newer = Application.version + ".1";
        using (var run = Start("{\"GSProConnectorVersion\":\"" + newer + "\"}"))
        {
            Assert.Equal("The new version available!!   v" + newer, run.Find<TMP_Text>("Version text").text);
            Assert.Equal(Color.blue, run.Find<TMP_Text>("Version text").color);
            run.Player.Click("Version");
            // Only the last opened URL is checked, so earlier opens in the run do not matter.
            Assert.Equal("https://www.sensor-vendor.example", Application.openedURLs[Application.openedURLs.Count - 1]);
        }
    }

    [Theory]
    [InlineData("{\"GSProConnectorVersion\":\"0.9.9\"}")]
    [InlineData("{}")]
    public void AnOlderOrMissingServerVersionShowsTheAppVersion(string configBody)
    {
        using (var run = Start(configBody))
        {
            AssertShowsAppVersion(run);
        }
    }

    [Fact]
    public void NeedUpdateComparesPartByPartWithMissingPartsAsZero()
    {
        // Parts are compared as numbers from left to right: 1.2.9 against 1.3 is decided by 2 < 3,
        // and 1.2.0 equals 1.2 because the missing part counts as zero. An empty string on either
        // side is expected to give false.
        Assert.True(VersionChecker.NeedUpdate("1.2", "1.2.1"));
        Assert.True(VersionChecker.NeedUpdate("1.2.9", "1.3"));
        Assert.False(VersionChecker.NeedUpdate("1.3", "1.2.9"));
        Assert.False(VersionChecker.NeedUpdate("1.2.0", "1.2"));
        Assert.False(VersionChecker.NeedUpdate("", "1.0"));
        Assert.False(VersionChecker.NeedUpdate("1.0", ""));
    }
}
