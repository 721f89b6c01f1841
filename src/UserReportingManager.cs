/*
 * Runs the user report form in the additively loaded "UserReporting" scene. On start it attaches
 * the player logs and the latest screenshot to a new report, and Submit sends the report with the
 * entered description and email. A popup shows the result for 2 s; on success the scene unloads
 * itself. OnDestroy then clears the pending report and restores the 360x450 window used by
 * GSProManager.
 */
using System.IO;
using System.Text;
using Unity.Services.UserReporting;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using System;
using System.Collections;


public class UserReportingManager : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField emailInput;
    [SerializeField]
    private TMP_InputField descriptionInput;
    [SerializeField]
    private Image previewImage;

    [SerializeField]
    private GameObject blackImage;
    [SerializeField]
    private GameObject successPopup;
    [SerializeField]
    private GameObject errorPopup;

    [Space(20)]
    [SerializeField]
    private UnityEvent userReportSubmitting;

    private bool isSubmitting;
    private readonly string sceneName = "UserReporting";

    private void Awake()
    {
        // Widens the window for the form; OnDestroy sets it back.
        Screen.SetResolution(600, 400, false);
    }

    private void OnDestroy()
    {
        UserReportingService.Instance.ClearOngoingReport();
        Screen.SetResolution(360, 450, false);
    }

    private void Start()
    {
        // Adds an EventSystem when none exists, so the form's inputs receive clicks and keys.
        if (Application.isPlaying && FindObjectOfType<EventSystem>() == null)
        {
            GameObject ev = new GameObject("EventSystem");
            ev.AddComponent<EventSystem>();
            ev.AddComponent<StandaloneInputModule>();
        }
        
        userReportSubmitting = new UnityEvent();

        var filePath = Path.Combine(Application.persistentDataPath, "Player.log");
        if (File.Exists(filePath))
        {
            // FileShare.ReadWrite lets the read succeed while the log file is still open for
            // writing.
            using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs))
            {
                UserReportingService.Instance.AddAttachmentToReport("Player Log", "Player.log", Encoding.UTF8.GetBytes(sr.ReadToEnd()), "text/plain");
            }
        }
        filePath = Path.Combine(Application.persistentDataPath, "Player-prev.log");
        if (File.Exists(filePath))
        {
            using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs))
            {
                UserReportingService.Instance.AddAttachmentToReport("Player-prev Log", "Player-prev.log", Encoding.UTF8.GetBytes(sr.ReadToEnd()), "text/plain");
            }
        }

        // Shows the screenshot taken by OpenUserReport before the report is created.
        SetThumbnail(UserReportingService.Instance.GetLatestScreenshot());
        UserReportingService.Instance.CreateNewUserReport();
    }

    private void SetThumbnail(Texture2D thumbnail)
    {
        if (previewImage != null && thumbnail != null)
        {
            previewImage.sprite = Sprite.Create(
                thumbnail,
                new Rect(0, 0, thumbnail.width, thumbnail.height),
                new Vector2(0.5f, 0.5f));
            previewImage.preserveAspect = true;
        }
    }

    public void Submit()
    {
        // Ignores clicks while a send is in progress or when the description is empty.
        if (isSubmitting || 
            descriptionInput.text.Length < 1)
        {
            return;
        }

        isSubmitting = true;
        // Shows the blocking overlay until ShowPopup hides it.
        blackImage.SetActive(true);
        
        if (emailInput != null)
        {
            UserReportingService.Instance.AddMetadata("User", emailInput.text);
            UserReportingService.Instance.AddDimensionValue("Day", DateTime.Now.ToString("yy-MM-dd"));
            UserReportingService.Instance.AddDimensionValue("User", emailInput.text);
            UserReportingService.Instance.AddMetadata("Version", Application.version);
        }
        
        if (descriptionInput != null)
        {
            UserReportingService.Instance.SetReportDescription(descriptionInput.text);
        }
        
        userReportSubmitting?.Invoke();
        // Upload progress is ignored; the result callback starts ShowPopup.
        UserReportingService.Instance.SendUserReport(_ => { }, success => StartCoroutine(ShowPopup(success)));
    }

    public void Cancel()
    {
        SceneManager.UnloadSceneAsync(sceneName);
    }

    private IEnumerator ShowPopup(bool success)
    {
        // On failure the form stays open and isSubmitting is cleared, so the user can submit
        // again. On success Cancel unloads the scene.
        GameObject popup = success ? successPopup : errorPopup;
        popup.SetActive(true);
        yield return new WaitForSeconds(2.0f);
        blackImage.SetActive(false);
        popup.SetActive(false);
        if (success)
        {
            Cancel();
        }
        isSubmitting = false;
    }
}
