/*
 * End-to-end checks of the AwsomeGolf bridge: each test opens a Simulator on port 922, then Start
 * loads the AwsomeGolf scene in a Harness, and the test drives both sides. The simulator sends
 * commands as anonymous objects and hands back what it received through Commands(name), whose
 * items are read by field name. The harness exposes the console text, the device's command lines
 * in run.Device, the Armed flag and scene objects through Find. Timing is checked with Wait and
 * Until. The last test calls the tester component directly, with no harness.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AwsomeGolfTests
{
    private const int k_Port = 922;

    /// <summary>
    /// Loads the scene and returns only once the console reports the connection, so callers must
    /// open the Simulator on k_Port first, as the outer using in each test does.
    /// </summary>
    private static Harness Start()
    {
        var run = new Harness();
        run.Player.Load("AwsomeGolf");
        run.Until(() => run.Console.Contains("Connected AwsomeGolf"));
        return run;
    }

    [Fact]
    public void ConnectsAtStartBeatsEveryTenSecondsAndConnectsAgainAfterItWent()
    {
        using (var awsome = new Simulator(k_Port))
        using (var run = Start())
        {
            // Green means connected; the same circle turns red once the link drops.
            Assert.Equal(Color.green, run.Find<Image>("AwsomeGolf circle").color);
            // No HeartBeat in the first 9 seconds, then one within the next 2 given to Until:
            // together these pin the first beat near the ten-second mark.
            run.Wait(9);
            Assert.Empty(awsome.Commands("HeartBeat"));
            run.Until(() => awsome.Commands("HeartBeat").Length == 1, 2);

            // Closing the simulator here drops the link mid-test; the outer using disposes it a
            // second time at the end.
            awsome.Dispose();
            run.Until(() => run.Console.Contains("Disconnected from AwsomeGolf"));
            Assert.Equal(Color.red, run.Find<Image>("AwsomeGolf circle").color);
            using (new Simulator(k_Port))
            {
                // The link comes back only when the AwsomeGolf button is clicked with a new
                // simulator listening.
                run.Player.Click("AwsomeGolf");
                run.Until(() => run.Find<Image>("AwsomeGolf circle").color.Equals(Color.green));
            }
        }
    }

    [Fact]
    public void BluetoothConnectAndDisconnectSendTheDeviceStatus()
    {
        using (var awsome = new Simulator(k_Port))
        using (var run = Start())
        {
            run.ConnectDevice();
            // Connect, clicked while connected, drops the bluetooth link and gives the second
            // DeviceStatus.
            run.Player.Click("Connect");
            run.Until(() => awsome.Commands("DeviceStatus").Length == 2);
            Assert.Equal(new[] { "True", "False" }, awsome.Commands("DeviceStatus").Select(m => (string)m["Connected"]));
        }
    }

    [Fact]
    public void PlayerDataSetsTheClubOncePerChangeArmsAndIsAcked()
    {
        using (var awsome = new Simulator(k_Port))
        using (var run = Start())
        {
            run.ConnectDevice();
            // Three PlayerData messages, the second a duplicate and the third with no club: only
            // two Acks and a single club line may come of them.
            awsome.Send(new { Command = "PlayerData", Handed = "Left", ClubType = "7 Iron" });
            awsome.Send(new { Command = "PlayerData", Handed = "Left", ClubType = "7 Iron" });
            awsome.Send(new { Command = "PlayerData", Handed = "Left", ClubType = "" });
            run.Until(() => awsome.Commands("Ack").Length == 2);
            // The extra half second gives a third Ack time to show up before the exact count is
            // checked.
            run.Wait(0.5);

            Assert.Equal(2, awsome.Commands("Ack").Length);
            Assert.All(awsome.Commands("Ack"), a => Assert.Equal("PlayerData", (string)a["Received"]));
            Assert.Single(run.Device, l => l.StartsWith("club"));
            // 7 Iron and Left reach the device as club number 7, sel 0 and handed 1.
            Assert.Contains("club num=7 sel=0 handed=1", run.Device);
            Assert.True(run.Armed);
            Assert.Contains("> {", run.Console);
        }
    }

    [Fact]
    public void ArmAndDisarmDriveDetectionAndAreAcked()
    {
        using (var awsome = new Simulator(k_Port))
        using (var run = Start())
        {
            run.ConnectDevice();
            awsome.Send(new { Command = "Arm" });
            run.Until(() => run.Armed);
            awsome.Send(new { Command = "Disarm" });
            // Disarm reaches the device as detect 0; Arm was already seen through Armed.
            run.Until(() => run.Device.Contains("detect 0"));
            run.Until(() => awsome.Commands("Ack").Length == 2);
            Assert.Equal(new[] { "Arm", "Disarm" }, awsome.Commands("Ack").Select(m => (string)m["Received"]));
        }
    }

    [Fact]
    public void ReadinessGoesOutOnlyWhenItChanges()
    {
        using (var awsome = new Simulator(k_Port))
        using (var run = Start())
        {
            run.ConnectDevice();
            awsome.Send(new { Command = "Arm" });
            run.Until(() => awsome.Commands("Ready").Length == 1);
            // A second detect 1 makes the device report ready again.
            awsome.Send(new { Command = "PlayerData", Handed = "Right", ClubType = "Driver" });
            awsome.Send(new { Command = "Disarm" });
            // NotReady goes out once, and Ready stays at one even though the device reported ready
            // a second time.
            run.Until(() => awsome.Commands("NotReady").Length == 1);
            Assert.Single(awsome.Commands("Ready"));
        }
    }

    [Fact]
    public void ShotAndClubDataGoOutAsOneClampedSendShotAndAFailedAckResendsIt()
    {
        using (var awsome = new Simulator(k_Port))
        using (var run = Start())
        {
            run.ConnectDevice();
            awsome.Send(new { Command = "Arm" });
            run.Until(() => awsome.Commands("Ready").Length == 1);
            // Each expected value is the input held to a limit: speed 150 becomes 100 and then
            // 223.694 after the 2.23694 factor, HLA -50 becomes -40, VLA 80 becomes 70, total spin
            // 13000 becomes 12000, side spin 7000 becomes 6000 and back spin -2500 becomes -2000.
            run.Shot("150 -50 80 13000 20 7000 -2500 50 -3 45 95");
            run.Until(() => awsome.Commands("SendShot").Length == 1);

            var shot = awsome.Commands("SendShot")[0];
            Assert.Equal(new[] { 223.694f, 70f, -40f, 12000f, 20f, -2000f, 6000f },
                new[] { "Speed", "VLA", "HLA", "TotalSpin", "SpinAxis", "BackSpin", "SideSpin" }.Select(k => (float)shot["BallData"][k]));
            Assert.Equal(new[] { 0f, 40f, 40f, 90f },
                new[] { "FaceAngle", "AttackAngle", "Path", "DynamicLoft" }.Select(k => (float)shot["ClubData"][k]));

            // An Ok ack needs no action, a Fail on SendShot resends the shot once, and a Fail on
            // Ready logs a retry of ready.
            awsome.Send(new { Command = "Ack", Received = "SendShot", Status = "Ok" });
            awsome.Send(new { Command = "Ack", Received = "SendShot", Status = "Fail" });
            awsome.Send(new { Command = "Ack", Received = "Ready", Status = "Fail" });
            run.Until(() => awsome.Commands("SendShot").Length == 2 && run.Console.Contains("Retry to send ready"));
            Assert.Single(run.Console.Split('\n'), l => l.Trim() == "Retry to send shot data");
            // The resent shot must be the same JSON as the first one.
            Assert.Equal(shot.ToString(), awsome.Commands("SendShot")[1].ToString());
        }
    }

    [Fact]
    public void DeviceInfoNamesTheDeviceOnlyWhileConnected()
    {
        using (var awsome = new Simulator(k_Port))
        using (var run = Start())
        {
            // Asked before any device is connected, DeviceInfo carries an empty DeviceType and
            // DeviceId.
            awsome.Send(new { Command = "GetDeviceInfo" });
            run.Until(() => awsome.Commands("DeviceInfo").Length == 1);
            run.ConnectDevice();
            awsome.Send(new { Command = "GetDeviceInfo" });
            run.Until(() => awsome.Commands("DeviceInfo").Length == 2);

            var info = awsome.Commands("DeviceInfo");
            Assert.Equal(new[] { "", "" }, new[] { (string)info[0]["DeviceType"], (string)info[0]["DeviceId"] });
            Assert.Equal(new[] { "DorvoRix", "SN-1" }, new[] { (string)info[1]["DeviceType"], (string)info[1]["DeviceId"] });
        }
    }

    [Fact]
    public void DisconnectDropsBluetoothAndShotCompleteIsLogged()
    {
        using (var awsome = new Simulator(k_Port))
        using (var run = Start())
        {
            run.ConnectDevice();
            awsome.Send(new { Command = "ShotComplete" });
            awsome.Send(new { Command = "Disconnect" });
            run.Until(() => run.Console.Contains("Disconnected bluetooth"));
            // ShotComplete is checked through Player.log in the run folder.
            Assert.Contains("OnShotCompleteMessage", File.ReadAllText(Path.Combine(run.Folder, "Player.log")));
        }
    }

    [Fact]
    public void AwsomeGolfTesterSplitsTotalSpinByTheAxis()
    {
        var tester = new GameObject("AwsomeGolfTester").AddComponent<AwsomeGolfTester>();
        // 3000 rpm at a 10-degree axis gives back = 3000·cos 10° ≈ 2954.4 and side = 3000·sin 10°
        // ≈ 520.9, which precision 0 rounds to 2954 and 521.
        tester.ConvertSpinData(3000f, 10f, out float back, out float side);
        Assert.Equal(2954f, back, 0);
        Assert.Equal(521f, side, 0);
        // Object resolves to UnityEngine.Object here, as System is not imported.
        Object.Destroy(tester.gameObject);
    }
}
