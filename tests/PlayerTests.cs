/*
 * Drives the player through its report screen and log console; each test starts a fresh Harness
 * that loads the GSPro scene and waits for the version text before acting. The report tests open
 * the UserReporting scene with the Report button. They then check canvas render modes, screen
 * sizes, the report file written under the run's data folder, failure and retry, and Tab
 * navigation. Every test wraps its run in a using block, so the player quits and the next test
 * starts clean.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class PlayerTests
{
    private static Harness Start()
    {
        // Waiting for the version text means no test clicks anything before the scene has shown
        // it; Until fails the test after five seconds.
        var run = new Harness();
        run.Player.Load("GSPro");
        run.Until(() => run.Find<TMP_Text>("Version text").text.Length > 0);
        return run;
    }

    private static void OpenReport(Harness run)
    {
        // Clicking only starts the switch, so the loop waits for UserReporting among the loaded
        // scenes; the extra 0.1 seconds of frames lets that scene finish setting up before its
        // fields are used.
        run.Player.Click("Report");
        run.Until(() => run.Player.LoadedScenes.Contains("UserReporting"));
        run.Wait(0.1);
    }

    private static bool Shown(Harness run, string name)
    {
        // Uses the object's own active flag, so a popup counts as shown even if a parent is
        // inactive.
        return run.Player.Find(name).activeSelf;
    }

    [Fact]
    public void ReportCapturesTheWindowThroughTheCameraAndLoadsUserReporting()
    {
        using (var run = Start())
        {
            var canvas = run.Find<Canvas>("Canvas");
            // Before any frame runs, the canvas is expected to render through the main camera so
            // the window capture includes it.
            run.Player.Click("Report");
            Assert.Equal(RenderMode.ScreenSpaceCamera, canvas.renderMode);
            Assert.Same(run.Find<Camera>("Main Camera"), canvas.worldCamera);

            run.Until(() => run.Player.LoadedScenes.Contains("UserReporting"));
            // Once the report scene is loaded, the canvas goes back to overlay mode.
            Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);
            run.Wait(0.1);
            // The window is 600 by 400 while the report is open, and the preview keeps the 360 by
            // 450 size that the screen returns to when the report closes.
            Assert.Equal((600, 400), (Screen.width, Screen.height));
            var preview = run.Find<Image>("Preview").sprite.texture;
            Assert.Equal((360, 450), (preview.width, preview.height));
        }
    }

    [Fact]
    public void SubmitSendsTheReportWithBothLogsThenUnloads()
    {
        using (var run = Start())
        {
            // A log from a previous run in the data folder, so the report must attach both this
            // file and Player.log.
            File.WriteAllText(Path.Combine(run.Folder, "Player-prev.log"), "the run before");
            OpenReport(run);
            // Submitting with empty fields must not start sending: the Black overlay stays hidden.
            run.Player.Click("Submit");
            Assert.False(Shown(run, "Black"));

            run.Find<TMP_InputField>("Email").text = "golfer@example.com";
            run.Find<TMP_InputField>("Description").text = "Shots stop after a while";
            run.Player.Click("Submit");
            Assert.True(Shown(run, "Black"));
            Assert.True(Shown(run, "Success popup"));

            // Single fails unless exactly one report file was written to UserReports.
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(run.Folder, "UserReports")).Single());
            Assert.Contains("Description: Shots stop after a while", report);
            Assert.Contains("Metadata: User = golfer@example.com", report);
            Assert.Contains("Metadata: Version = " + Application.version, report);
            Assert.Contains("Dimension: Day = " + DateTime.Now.ToString("yy-MM-dd"), report);
            Assert.Contains("Dimension: User = golfer@example.com", report);
            Assert.Contains("Attachment: Player Log, Player.log", report);
            Assert.Contains("Attachment: Player-prev Log, Player-prev.log", report);
            Assert.Contains("Screenshot: 360x450", report);

            // The scene must still be loaded after 1.5 seconds and gone within two more, which
            // bounds when the unload happens after success.
            run.Wait(1.5);
            Assert.Contains("UserReporting", run.Player.LoadedScenes);
            run.Until(() => !run.Player.LoadedScenes.Contains("UserReporting"), 2);
            Assert.Equal((360, 450), (Screen.width, Screen.height));
        }
    }

    [Fact]
    public void AReportThatCannotBeSentShowsTheErrorCanBeTriedAgainAndCancelled()
    {
        using (var run = Start())
        {
            // A file where the reports folder belongs makes the report fail to write.
            File.WriteAllText(Path.Combine(run.Folder, "UserReports"), "");
            OpenReport(run);
            run.Find<TMP_InputField>("Description").text = "No shots";
            run.Player.Click("Submit");
            // The error popup appears at once and must hide itself within three seconds, with the
            // Black overlay left off so the form is usable again.
            Assert.True(Shown(run, "Error popup"));
            run.Until(() => !Shown(run, "Error popup"), 3);
            Assert.False(Shown(run, "Black"));

            // The blocking file is still in place, so a second Submit fails the same way.
            run.Player.Click("Submit");
            Assert.True(Shown(run, "Error popup"));

            run.Player.Click("Cancel");
            run.Until(() => !run.Player.LoadedScenes.Contains("UserReporting"));
            Assert.Equal((360, 450), (Screen.width, Screen.height));
        }
    }

    [Fact]
    public void TabMovesFromTheEmailFieldToTheDescription()
    {
        using (var run = Start())
        {
            OpenReport(run);
            EventSystem.current.SetSelectedGameObject(run.Player.Find("Email"));
            // Focus is set by hand and Tab is added to this frame's key-down set, so one Frame
            // call should move the selection.
            Input.keysDown.Add(KeyCode.Tab);
            run.Player.Frame();
            Assert.Same(run.Player.Find("Description"), EventSystem.current.currentSelectedGameObject);
        }
    }

    [Fact]
    public void TheLogScrollContentGrowsWithTheLog()
    {
        using (var run = Start())
        {
            var content = run.Find<RectTransform>("Console content");
            run.Player.Click("Scan");
            run.Wait(0.1);
            float height = content.sizeDelta.y;
            // The content height is expected to be the console text's preferred height plus 20; a
            // second Scan adds log lines, so the content must grow taller.
            Assert.Equal(run.Find<TMP_Text>("Console").preferredHeight + 20f, height);

            run.Player.Click("Scan");
            run.Wait(0.1);
            Assert.True(content.sizeDelta.y > height);
        }
    }
}
