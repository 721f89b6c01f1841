// Stand-in for Unity's cloud services (Unity.Services.Core and the user-reporting service). The
// cloud cannot be had here: a sent report is written as one file under
// Application.persistentDataPath/UserReports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Unity.Services.UserReporting.Client;
using UnityEngine;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        /// <summary>
        /// Nothing to initialize: there is no cloud here.
        /// </summary>
        public static Task InitializeAsync()
        {
            return Task.FromResult(0);
        }
    }
}

namespace Unity.Services.UserReporting.Client
{
    public enum MetricsGatheringMode
    {
        Legacy,
        Automatic,
        Manual,
        Disabled,
    }

    public class UserReportingClientConfiguration
    {
        public UserReportingClientConfiguration(int maximumEventCount, int maximumMeasureCount, int framesPerMeasure, int maximumScreenshotCount, MetricsGatheringMode metricsGatheringMode) { }
    }
}

namespace Unity.Services.UserReporting
{
    public class UserReportingService
    {
        public static UserReportingService Instance { get; } = new UserReportingService();

        private Texture2D m_Screenshot;
        private string m_Description;
        private readonly StringBuilder m_Fields = new StringBuilder();
        private readonly StringBuilder m_Attachments = new StringBuilder();

        public void Configure(UserReportingClientConfiguration configuration, string projectIdentifier) { }

        /// <summary>
        /// No renderer: the screenshot is a blank texture of the asked size.
        /// </summary>
        public void TakeScreenshot(int maximumWidthResolution, int maximumHeightResolution, object source)
        {
            m_Screenshot = new Texture2D(maximumWidthResolution, maximumHeightResolution);
        }

        public Texture2D GetLatestScreenshot()
        {
            return m_Screenshot;
        }

        public void CreateNewUserReport()
        {
            m_Fields.AppendLine("Created: " + DateTime.Now.ToString("o"));
        }

        public void ClearOngoingReport()
        {
            m_Description = null;
            m_Fields.Clear();
            m_Attachments.Clear();
        }

        public void AddAttachmentToReport(string title, string fileName, byte[] data, string mediaType)
        {
            // Only the title, name, type and size are kept; the bytes are not stored, whereas
            // Unity sends them with the report.
            m_Attachments.AppendLine(string.Format("Attachment: {0}, {1}, {2}, {3} bytes", title, fileName, mediaType, data.Length));
        }

        public void AddMetadata(string name, string value)
        {
            m_Fields.AppendLine(string.Format("Metadata: {0} = {1}", name, value));
        }

        public void AddDimensionValue(string dimension, string value)
        {
            m_Fields.AppendLine(string.Format("Dimension: {0} = {1}", dimension, value));
        }

        public void SetReportDescription(string description)
        {
            m_Description = description;
        }

        /// <summary>
        /// Writes the report to UserReports/report-TIME.txt and answers whether that worked.
        /// </summary>
        public void SendUserReport(Action<float> progressUpdate, Action<bool> result)
        {
            bool success = true;
            try
            {
                string folder = Path.Combine(Application.persistentDataPath, "UserReports");
                Directory.CreateDirectory(folder);
                string screenshot = m_Screenshot == null ? "none" : m_Screenshot.width + "x" + m_Screenshot.height;
                File.WriteAllText(Path.Combine(folder, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt"),
                    "Description: " + m_Description + Environment.NewLine + m_Fields + m_Attachments + "Screenshot: " + screenshot + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                success = false;
            }
            // Both callbacks run before SendUserReport returns, with progress going straight to 1;
            // Unity sends asynchronously and reports progress as the upload goes.
            progressUpdate(1f);
            result(success);
        }
    }
}
