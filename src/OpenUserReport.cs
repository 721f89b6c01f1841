/*
 * Initialises Unity Services and the user reporting client. On request it captures a screenshot
 * and opens the "UserReporting" scene on top, where UserReportingManager reads that screenshot.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Services.Core;
using Unity.Services.UserReporting;
using Unity.Services.UserReporting.Client;


public class OpenUserReport : MonoBehaviour
{
    [SerializeField]
    private Camera _camera;
    [SerializeField]
    private Canvas _canvas;

    private bool isOpening;

    private async void Start()
    {
        await UnityServices.InitializeAsync();
        var config = new UserReportingClientConfiguration(5, 5, 100, 100, MetricsGatheringMode.Legacy);
        UserReportingService.Instance.Configure(config, null);
    }

    public void OpenUserReportScene()
    {
        if (isOpening)
        {
            return;
        }
        // Blocks repeat requests until the coroutine finishes.
        isOpening = true;
        StartCoroutine(TakeScreenShotAndLoadScene());
    }

    private IEnumerator TakeScreenShotAndLoadScene()
    {
        // Camera-space rendering puts the canvas into the camera's screenshot, and the extra frame
        // applies it before the capture.
        _canvas.renderMode = RenderMode.ScreenSpaceCamera;
        _canvas.worldCamera = _camera;
        yield return null;
        UserReportingService.Instance.TakeScreenshot(Screen.width, Screen.height, _camera);
        yield return new WaitForSeconds(0.5f);
        SceneManager.LoadSceneAsync("UserReporting", LoadSceneMode.Additive);
        isOpening = false;
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    }
}
