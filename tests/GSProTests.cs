/*
 * End-to-end checks of the GSPro side: a Simulator on port 921 plays GSPro, recording what it
 * receives in Received and sending coded messages, while the Harness boots the program and exposes
 * the console, the device's command lines, the Armed flag, Player.log and scene objects. Start
 * loads Boot and waits for the GSPro scene, so each test begins from the same point; the scan
 * tests run with no simulator at all. Shots are fed in as eleven numbers through run.Shot, and the
 * tests read the ball and club data back from the GSPro messages. The last two tests call
 * ShotGenerator and SocketManager directly.
 */
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Velsalio.Services;
using Xunit;

public class GSProTests
{
    private const int k_Port = 921;

    /// <summary>
    /// deviceNames goes to the Harness; in these tests it is a comma-separated list of the devices
    /// a scan finds. Start waits for the connection only when a simulator is given, so passing null
    /// leaves nothing listening on port 921.
    /// </summary>
    private static Harness Start(Simulator gspro, string deviceNames = "DorvoRix")
    {
        var run = new Harness(deviceNames);
        run.Player.Load("Boot");
        run.Until(() => run.Player.LoadedScenes.Contains("GSPro"));
        if (gspro != null)
        {
            run.Until(() => run.Console.Contains("Connected GSPro"));
        }
        return run;
    }

    /// <summary>
    /// A button answers only when it is both enabled and interactable, the same check the Button
    /// stub's OnPointerClick makes before invoking onClick.
    /// </summary>
    private static bool Answers(Harness run, string button)
    {
        var b = run.Find<Button>(button);
        return b.enabled && b.interactable;
    }

    [Fact]
    public void ConnectsToGSProAtStartAndAgainAfterItWent()
    {
        using (var gspro = new Simulator(k_Port))
        using (var run = Start(gspro))
        {
            Assert.Equal(Color.green, run.Find<Image>("GSPro circle").color);
            // While GSPro is connected its button does not answer; once the link drops it does.
            Assert.False(Answers(run, "GSPro"));

            gspro.Dispose();
            run.Until(() => run.Console.Contains("Disconnected from GSPro"));
            Assert.Equal(Color.red, run.Find<Image>("GSPro circle").color);
            Assert.True(Answers(run, "GSPro"));

            // With nothing listening the refused connection is told as well.
            run.Player.Click("GSPro");
            // Counts whole trimmed lines: one Disconnected from GSPro from the lost link, a second
            // from the refused attempt.
            run.Until(() => run.Console.Split('\n').Count(l => l.Trim() == "Disconnected from GSPro") == 2);

            using (new Simulator(k_Port))
            {
                run.Player.Click("GSPro");
                run.Until(() => run.Find<Image>("GSPro circle").color.Equals(Color.green));
            }
        }
    }

    [Fact]
    public void ScanListsEachDeviceOnceAndStopsOnSecondClick()
    {
        using (var run = Start(null, "Alpha,Beta"))
        {
            run.Player.Click("Scan");
            // The label reads Stop as soon as the scan starts, before any device is listed.
            Assert.Equal("Stop", run.Find<TMP_Text>("Scan text").text);
            var dropdown = run.Find<TMP_Dropdown>("Devices");
            run.Until(() => dropdown.options.Count == 2);
            // The extra 1.2 seconds give a repeat sighting time to show up as a duplicate option
            // or log line.
            run.Wait(1.2);

            Assert.Equal(new[] { "Alpha", "Beta" }, dropdown.options.Select(o => o.text));
            // The first device found becomes the dropdown caption.
            Assert.Equal("Alpha", dropdown.captionText.text);
            Assert.Single(run.Console.Split('\n'), l => l.Trim() == "Scanned Alpha ...");

            run.Player.Click("Scan");
            Assert.Equal("Scan", run.Find<TMP_Text>("Scan text").text);
            Assert.Contains("Stop scan ...", run.Console);
        }
    }

    [Fact]
    public void ScanWithNoDeviceHintsAndStopsAfterTenSeconds()
    {
        using (var run = Start(null, ","))
        {
            run.Player.Click("Scan");
            // Nothing by 9 seconds and the hint within the next 3: the scan gives up at about ten
            // seconds and the label returns to Scan.
            run.Wait(9);
            Assert.DoesNotContain("Make sure Bluetooth", run.Console);
            run.Until(() => run.Console.Contains("Make sure Bluetooth is available and the launch monitor is powered on."), 3);
            Assert.Equal("Scan", run.Find<TMP_Text>("Scan text").text);
        }
    }

    [Fact]
    public void ConnectArmsAndTellsGSProReadyWithOneSoundPerReadyPeriod()
    {
        using (var gspro = new Simulator(k_Port))
        using (var run = Start(gspro))
        {
            run.ConnectDevice();
            Assert.Equal("Disconnect", run.Find<TMP_Text>("Connect text").text);
            Assert.Equal(Color.green, run.Find<Image>("Bluetooth circle").color);

            // The first message with LaunchMonitorIsReady set carries neither ball nor club data.
            run.Until(() => gspro.Received.Any(m => (bool)m["ShotDataOptions"]["LaunchMonitorIsReady"]));
            var ready = gspro.Received.First(m => (bool)m["ShotDataOptions"]["LaunchMonitorIsReady"]);
            Assert.False((bool)ready["ShotDataOptions"]["ContainsBallData"]);
            Assert.False((bool)ready["ShotDataOptions"]["ContainsClubData"]);
            Assert.Contains("detect 1", run.Device);

            var audio = run.Find<AudioSource>("Audio");
            Assert.Equal(1, audio.playCount);

            // Not ready ends the ready period, so the next ready sounds again.
            gspro.Send(new { Code = 203 });
            gspro.Send(new { Code = 202 });
            run.Until(() => audio.playCount == 2);

            // GSPro connecting again arms again within the same ready period: no sound.
            gspro.Dispose();
            run.Until(() => run.Console.Contains("Disconnected from GSPro"));
            using (new Simulator(k_Port))
            {
                run.Player.Click("GSPro");
                // By the third detect 1 line the re-arm has happened; the 0.3-second wait gives a
                // wrong sound time to play before the count is checked.
                run.Until(() => run.Device.Count(l => l == "detect 1") == 3);
                run.Wait(0.3);
                Assert.Equal(2, audio.playCount);
            }

            // Connect, clicked while connected, drops bluetooth and resets both the label and the
            // circle.
            run.Player.Click("Connect");
            run.Until(() => run.Console.Contains("Disconnected bluetooth"));
            Assert.Equal("Connect", run.Find<TMP_Text>("Connect text").text);
            Assert.Equal(Color.red, run.Find<Image>("Bluetooth circle").color);
        }
    }

    [Fact]
    public void PlayerInfoSetsTheClubOncePerChangeAndArms()
    {
        using (var gspro = new Simulator(k_Port))
        using (var run = Start(gspro))
        {
            run.ConnectDevice();
            run.Until(() => run.Armed);

            // The repeated 201 with the same hand and club must not give a second club line.
            gspro.Send(new { Code = 201, Player = new { Handed = "LH", Club = "I7" } });
            gspro.Send(new { Code = 201, Player = new { Handed = "LH", Club = "I7" } });
            gspro.Send(new { Code = 203 });
            run.Until(() => run.Device.Contains("detect 0"));
            // An unknown club code still re-arms detection but sends no club line, so the device
            // ends with exactly two: I7 left-handed and DR right-handed.
            gspro.Send(new { Code = 201, Player = new { Handed = "RH", Club = "XX" } });
            run.Until(() => run.Armed);
            gspro.Send(new { Code = 201, Player = new { Handed = "RH", Club = "DR" } });
            run.Until(() => run.Device.Contains("club num=2 sel=2 handed=0"));

            Assert.Single(run.Device, "club num=7 sel=0 handed=1");
            Assert.Equal(2, run.Device.Count(l => l.StartsWith("club")));
        }
    }

    [Fact]
    public void ShotGoesOutUntilAnsweredThenClubDataAndDetectionRearms()
    {
        using (var gspro = new Simulator(k_Port))
        using (var run = Start(gspro))
        {
            run.ConnectDevice();
            run.Until(() => run.Armed);

            // 12 degrees up and 3 left, 500 rpm side and 2950 back spin.
            run.Shot("50 -3 12 3000 10 500 2950 1.5 -2 -4 20");
            // Waiting for a second ball-data message shows the shot is being resent while GSPro
            // has not answered.
            run.Until(() => gspro.Received.Count(m => (bool)m["ShotDataOptions"]["ContainsBallData"]) >= 2);
            var shot = gspro.Received.First(m => (bool)m["ShotDataOptions"]["ContainsBallData"]);
            Assert.Equal(1, (int)shot["ShotNumber"]);
            var ball = shot["BallData"];
            // Speed goes out multiplied by 2.23694, so 50 gives about 111.847.
            Assert.Equal(50 * 2.23694f, (float)ball["Speed"], 3);
            Assert.Equal(12f, (float)ball["VLA"]);
            Assert.Equal(-3f, (float)ball["HLA"]);
            Assert.Equal(3000f, (float)ball["TotalSpin"]);
            // Axis and side spin go out with their signs flipped, 10 to -10 and 500 to -500, while
            // back spin and total spin pass unchanged.
            Assert.Equal(-10f, (float)ball["SpinAxis"]);
            Assert.Equal(-500f, (float)ball["SideSpin"]);
            Assert.Equal(2950f, (float)ball["BackSpin"]);

            var club = gspro.Received.First(m => (bool)m["ShotDataOptions"]["ContainsClubData"])["ClubData"];
            // The last four numbers of the shot come out as path 1.5, face -2, attack -4 and loft
            // 20.
            Assert.Equal(new[] { 1.5f, -2f, -4f, 20f }, new[] { "Path", "FaceToTarget", "AngleOfAttack", "Loft" }.Select(k => (float)club[k]));

            gspro.Send(new { Code = 200, Message = "Ball Data received" });
            run.Wait(0.7);
            // After the 200 answer the resend stops: the count taken 0.7 seconds later must still
            // hold a second after that.
            int sent = gspro.Received.Count(m => (bool)m["ShotDataOptions"]["ContainsBallData"]);
            run.Wait(1);
            Assert.Equal(sent, gspro.Received.Count(m => (bool)m["ShotDataOptions"]["ContainsBallData"]));

            run.Until(() => run.Armed);
            // By the time detection is re-armed the device must have been sent getclub.
            Assert.Contains("getclub", run.Device);
            run.Shot("40 0 10 2500 0 0 2500 0 0 0 15");
            // The second shot carries ShotNumber 2.
            run.Until(() => gspro.Received.Any(m => (int)m["ShotNumber"] == 2 && (bool)m["ShotDataOptions"]["ContainsBallData"]));

            // An answer in the last 150 ms of a 450 ms wait stops the resend too.
            run.Wait(0.37);
            sent = gspro.Received.Count(m => (bool)m["ShotDataOptions"]["ContainsBallData"]);
            gspro.Send(new { Code = 200, Message = "Ball Data received" });
            run.Wait(1);
            Assert.Equal(sent, gspro.Received.Count(m => (bool)m["ShotDataOptions"]["ContainsBallData"]));
        }
    }

    [Fact]
    public void TextSplitAcrossTwoReadsArrivesWhole()
    {
        using (var gspro = new Simulator(k_Port))
        using (var run = Start(gspro))
        {
            // The two bytes of the "é" lie on both sides of the 256-byte read.
            string message = new string('a', 232) + "é";
            gspro.Send(new { Code = 204, Message = message });
            run.Wait(1);
            // The text must be logged whole, so the split character has to be decoded only after
            // both of its bytes have arrived.
            Assert.Contains("OnResponseMessage::204, " + message, File.ReadAllText(Path.Combine(run.Folder, "Player.log")));
        }
    }

    [Fact]
    public void QuittingDropsTheBluetoothLink()
    {
        // No using here: the harness is disposed by hand so its device lines can still be read,
        // and quitting must leave disconnect as the last one.
        var run = Start(null);
        run.ConnectDevice();
        run.Dispose();
        Assert.Equal("disconnect", run.Device.Last());
    }

    [Fact]
    public void ShotGeneratorSplitsTotalSpinByTheAxis()
    {
        var generator = new GameObject("ShotGenerator").AddComponent<ShotGenerator>();
        // 3000 rpm at a 30-degree axis gives back = 3000·cos 30° ≈ 2598.1 and side = 3000·sin 30°
        // = 1500.
        generator.ConvertSpinData(3000f, 30f, out float back, out float side);
        Assert.Equal(2598f, back, 0);
        Assert.Equal(1500f, side, 0);
        Object.Destroy(generator.gameObject);
    }

    [Fact]
    public void SocketSplitsTheStreamIntoWholeJsonObjects()
    {
        var sockets = new SocketManager();
        // A stray x before the first brace, a nested object, a newline, then the start of a second
        // object with no end yet.
        var buffer = new StringBuilder("x{\"a\":{\"b\":1}}\n{\"c\"");
        // The first whole object comes back with the x dropped, and it ends only once the nested
        // braces balance.
        Assert.Equal("{\"a\":{\"b\":1}}", sockets.GetJsonResponse(buffer));
        // The rest is incomplete, so an empty string comes back and the text stays in the buffer
        // for the next read.
        Assert.Equal(string.Empty, sockets.GetJsonResponse(buffer));
        buffer.Append(":\"} {\\\"\"}\n");
        // The brace, space and escaped quote inside the string value do not count toward the
        // nesting.
        Assert.Equal("{\"c\":\"} {\\\"\"}", sockets.GetJsonResponse(buffer));
        // Separators between objects are dropped, not kept.
        Assert.Equal(string.Empty, sockets.GetJsonResponse(buffer));
        Assert.Equal(string.Empty, buffer.ToString());
    }
}
