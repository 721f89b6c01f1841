/*
 * Connects a Bluetooth launch monitor, driven through m_SQGConnector, to a golf simulator reached
 * over TCP through m_GSProConnector, and runs a small UI for scanning, connecting and logging.
 * Monitor callbacks for ready state, ball data and club data become ShotData messages for the
 * simulator. Simulator callbacks for player info, ready and round end set the club and start or
 * stop detection with Detect(1) or Detect(0). The shared m_ShotData object is rewritten and resent
 * for status and club updates, while each shot goes out in a new GSProShotMessage that resends
 * until it gets a reply. Awake builds both connectors and m_ShotData, so it must run before any
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GSPro;
using Velsalio.Models;
using System.Threading.Tasks;
using System.Collections;
using Velsalio.Services;


public class GSProManager : MonoBehaviour, IGSProMessageHandler, IDorvoRixBLEMessageHandler
{
    // BT scanning button
    [Header("Scan Button")]
    [SerializeField] private Button scanButton;
    [SerializeField] private TMP_Text scanButtonText;

    // BT list
    [Space(20)]
    [Header("Bluetooth List Dropdown")]
    [SerializeField] private TMP_Dropdown dropdown;

    // BT Connect button
    [Space(20)]
    [Header("Bluetooth Connect Button")]
    [SerializeField] private Button bleConnectButton;
    [SerializeField] private TMP_Text bleConnectButtonText;


    // BT Connected image
    [Space(20)]
    [Header("Bluetooth Connection State Circle")]
    [SerializeField] private Image bleCircle;
    
    // GSPro Connect Button
    [Space(20)]
    [Header("GSPro Connect Button")]
    [SerializeField] private Button gsproConnectButton;
    [SerializeField] private TMP_Text gsproConnectButtonText;

    // GSPro connected
    [Space(20)]
    [Header("GSPro Connection State Circle")]
    [SerializeField] private Image gsproCircle;

    // console log
    [Space(20)]
    [Header("Console log")]
    [SerializeField] private TMP_Text consolText;

    // audio
    [Space(20)]
    [Header("Audio")]
    [SerializeField] private AudioPlayer audioPlayer;

    // private
    private GSProConnector m_GSProConnector;
    private SQGConnector m_SQGConnector;

    /// <summary>
    /// Reused for every ready-state and club-data message; its ShotNumber changes only in
    /// OnShotData.
    /// </summary>
    private ShotData m_ShotData;
    /// <summary>
    /// Pre-incremented in OnShotData, so the first shot sent is number 1.
    /// </summary>
    private int m_ShotNumber = 0;
    /// <summary>
    /// Latch so the ready sound plays once per ready period. It is cleared when the monitor reports
    /// not ready or after a shot, and set by a code 200 "Ball Data received" reply.
    /// </summary>
    private bool m_HasPlayedReadyEffect = false;
       
    private StringBuilder m_Log = new StringBuilder();

    /// <summary>
    /// Last handedness, club number and selector sent to the monitor; -1 never equals a table
    /// value, so the first recognised club is always sent.
    /// </summary>
    private int m_Handed = -1;
    private int m_ClubNum = -1;
    private int m_RealSel = -1;
    /// <summary>
    /// Converts metres per second to miles per hour; a 50 m/s ball speed is sent as about 111.85
    /// mph.
    /// </summary>
    private readonly float k_ms2mph = 2.23694f;

    /// <summary>
    /// Running 10 s scan timeout, or null; the first scan result or a manual stop ends it.
    /// </summary>
    Coroutine bleScanTimeCoroutine;

    /// <summary>
    /// Maps the simulator's club codes to monitor settings. Codes not listed here leave the current
    /// club unchanged.
    /// </summary>
    private readonly Dictionary<string, ClubInfo> m_ClubDic = new Dictionary<string, ClubInfo> {
        {"DR", new ClubInfo(ClubInfo.ClubType.driver, 6, 2, 2)},
        {"W3", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3)},
        {"H4", new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5)},

        {"I4", new ClubInfo(ClubInfo.ClubType.iron4, 4, 0, 4)},
        {"I5", new ClubInfo(ClubInfo.ClubType.iron5, 4, 0, 5)},
        {"I6", new ClubInfo(ClubInfo.ClubType.iron6, 4, 0, 6)},
        {"I7", new ClubInfo(ClubInfo.ClubType.iron7, 4, 0, 7)},
        {"I8", new ClubInfo(ClubInfo.ClubType.iron8, 4, 0, 8)},
        {"I9", new ClubInfo(ClubInfo.ClubType.iron9, 4, 0, 9)},
        {"PW", new ClubInfo(ClubInfo.ClubType.P_Wedge, 4, 0, 10)},
        {"GW", new ClubInfo(ClubInfo.ClubType.A_Wedge, 4, 0, 11)},
        {"SW", new ClubInfo(ClubInfo.ClubType.S_Wedge, 4, 0, 12)},
        {"LW", new ClubInfo(ClubInfo.ClubType.S_Wedge, 4, 0, 12)},

        {"PT", new ClubInfo(ClubInfo.ClubType.putter, 7, 3, 1)}
    };

    /// <summary>
    /// Fixes a 360x450 window, which UserReportingManager restores when its scene closes. Creates
    /// both connectors and registers this object as handler before wiring the buttons. m_ShotData
    /// takes the device ID, units and API version from the simulator connector and gets empty ball,
    /// club and option objects that later callbacks fill in place.
    /// </summary>
    private void Awake()
    {
        Screen.SetResolution(360, 450, false);
        m_GSProConnector = new GSProConnector();
        m_GSProConnector.AddHandler(this);

        m_SQGConnector = new SQGConnector();
        m_SQGConnector.Init();
        m_SQGConnector.AddHandler(this);

        m_ShotData = new ShotData
        {
            DeviceID = m_GSProConnector.k_DeviceID,
            Units = m_GSProConnector.k_Units,
            APIversion = m_GSProConnector.k_APIversion
        };

        m_ShotData.ShotNumber = m_ShotNumber;
        m_ShotData.BallData = new BalllData();
        m_ShotData.ClubData = new ClubData();
        m_ShotData.ShotDataOptions = new ShotDataOptions();

        scanButton.onClick.AddListener(BTScanButton_Click);
        bleConnectButton.onClick.AddListener(BTConnectButton_Click);
        gsproConnectButton.onClick.AddListener(GSProConnectButton_Click);
    }

    private void Start()
    {
        // Connects to the simulator at once; the result arrives through
        // OnTCPConnectionStateChanged.
        GSProConnectButton_Click();
    }

    private void OnDestroy()
    {
        if (m_GSProConnector != null && this != null)
        {
            m_GSProConnector.RemoveHandler(this);
            m_GSProConnector.Disconnect();
        }

        if (m_SQGConnector != null && this != null)
        {
            m_SQGConnector.RemoveHandler(this);
            m_SQGConnector.Disconnect();
        }
    }

    public void OnBluetoothConnected()
    {
        UpdateBTCircleColor(true);
        UpdateBTConnectButtonState(true);
        UpdateConsoleLog("Connected bluetooth");

        // Detection starts here only if the simulator is already connected; otherwise
        // OnTCPConnectionStateChanged starts it when that link comes up, so either connection
        // order ends in Detect(1).
        Task.Run(async () =>
        {
            await Task.Delay(1000); // IMPORTANT 'DorvoRix' KT's F/W has a bug that returns no response after writing the command down first time.
            if (m_GSProConnector.IsConnected)
            {
                m_SQGConnector.Detect(1);
            }
        });        
    }

    public void OnBluetoothDisconnected()
    {
        UpdateBTCircleColor(false);
        UpdateBTConnectButtonState(false);
        UpdateConsoleLog("Disconnected bluetooth");
    }

    public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
    {
        UpdateBTItemDropdown(name);
        // The first result cancels the scan timeout, so CheckBleConnectTimeOutCoroutine acts only
        // when nothing was found within 10 s.
        if(bleScanTimeCoroutine != null)
        {
            StopCoroutine(bleScanTimeCoroutine);
        }
    }

    public void OnReadyData(bool hasFind, bool isReady)
    {
        // Plays the ready sound only on the first ready report in a row.
        if (isReady && !m_HasPlayedReadyEffect)
        {
            m_HasPlayedReadyEffect = true;
            audioPlayer.Play();
        }

        if(!isReady){
            m_HasPlayedReadyEffect = false;
        }
        // Marks the shared message as a status update that carries only the ready and
        // ball-detected flags; BallData and ClubData still hold their last values.
        if(m_ShotData.ShotDataOptions != null){
            m_ShotData.ShotDataOptions.ContainsBallData = false;
            m_ShotData.ShotDataOptions.ContainsClubData = false;
            m_ShotData.ShotDataOptions.LaunchMonitorIsReady = isReady;
            m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = hasFind;
            m_ShotData.ShotDataOptions.IsHeartBeat = false;
        }

        m_GSProConnector.SendMessage(m_ShotData);
    }

    public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside)
    {
        m_ShotData.ShotNumber = ++m_ShotNumber;
        if(m_ShotData.BallData != null){
            m_ShotData.BallData.Speed = speed * k_ms2mph;
            m_ShotData.BallData.VLA = angle;
            m_ShotData.BallData.HLA = dir;
            m_ShotData.BallData.TotalSpin = srate;
            // Spin axis and side spin are sent with their signs inverted; a device axis of 4.0
            // goes out as -4.0.
            m_ShotData.BallData.SpinAxis = -saxis;
            m_ShotData.BallData.BackSpin = sback;
            m_ShotData.BallData.SideSpin = -sside;
        }


        // Each shot gets its own message with ball-only options, so the shot leaves the status
        // options of m_ShotData untouched.
        GSProShotMessage shotMessage = new GSProShotMessage(m_GSProConnector, m_ShotData.BallData, m_ShotData.ShotNumber);

        Debug.Log("\n-------------------------------------------------------------------------------------------------");
        Debug.Log($"OnShotData[{m_ShotData.ShotNumber}]::{speed}, {angle}, {dir}, {srate}, {saxis}, {sback}, {sside}");

        shotMessage.Send();

        // Re-arms the ready sound for the next shot and restarts detection after 2 s.
        m_HasPlayedReadyEffect = false;
        Task.Run(async () =>
        {
            await Task.Delay(2000);
            m_SQGConnector.Detect(1);
        });
    }

    public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
    {
        if(m_ShotData.ClubData != null){
            m_ShotData.ClubData.Path = path;
            m_ShotData.ClubData.FaceToTarget = faceAngle;
            m_ShotData.ClubData.AngleOfAttack = attackAngle;
            m_ShotData.ClubData.Loft = dynamicLoft;
        }

        if (m_ShotData.ShotDataOptions != null) {
            m_ShotData.ShotDataOptions.ContainsBallData = false;
            // Flags only club data as present, so the simulator does not take the stored ball
            // fields as a new shot.
            m_ShotData.ShotDataOptions.ContainsClubData = true;
            m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
            m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
            m_ShotData.ShotDataOptions.IsHeartBeat = false;
        }
        Debug.Log($"OnClubData::{path}, {faceAngle}, {attackAngle}, {dynamicLoft}");

        m_GSProConnector.SendMessage(m_ShotData);
    }

    void IGSProMessageHandler.OnPlayerInfoMessage(Player player)
    {
        Debug.Log($"OnPlayerInfoMessage:: {player.Handed}, {player.Club}, {player.DistanceToTarget}, {player.Surface}");

        // Any value other than "LH" counts as right-handed (0).
        int handed = player.Handed == "LH" ? 1 : 0;

        // A message without a club returns before detection is started.
        if(player.Club == null)
        {
            return;
        }

        if (m_ClubDic.TryGetValue(player.Club, out var clubInfo))
        {
            // SetClub is sent only when handedness or the club entry changes, so repeated player
            // messages for the same club send nothing.
            if(m_Handed != handed || m_ClubNum != clubInfo.num || m_RealSel != clubInfo.realSel)
            {
                m_SQGConnector.SetClub(handed, clubInfo.realSel, clubInfo.num);

                m_Handed = handed;
                m_ClubNum = clubInfo.num;
                m_RealSel = clubInfo.realSel;
            }
        }

        // Also runs for unknown club codes, so detection starts with the previously set club.
        if (!m_SQGConnector.IsDetecting)
        {
            m_SQGConnector.Detect(1);
        }
    }

    void IGSProMessageHandler.OnReadySignal()
    {
        Debug.Log("OnReadySignal");
        if (!m_SQGConnector.IsDetecting)
        {
            m_SQGConnector.Detect(1);
        }
    }

    void IGSProMessageHandler.OnRoundEndedSignal()
    {
        Debug.Log("OnRoundEndedSignal");
        if (m_SQGConnector.IsDetecting)
        {
            m_SQGConnector.Detect(0);
        }
    }

    void IGSProMessageHandler.OnTCPConnectionStateChanged(bool isConnected)
    {
        UpdateGSProCircleColor(isConnected);

        if (isConnected)
        {
            UpdateConsoleLog("Connected GSPro");
            // The button stays disabled while connected and is re-enabled on disconnect so the
            // user can reconnect.
            gsproConnectButton.enabled = false;

            Task.Run(async () =>
            {
                await Task.Delay(1000); // IMPORTANT 'DorvoRix' KT's F/W has a bug that returns no response after writing the command down first time.
                if (m_SQGConnector.IsConnected)
                {
                    m_SQGConnector.Detect(1);
                }
            });
        }
        else
        {
            UpdateConsoleLog("Disconnected from GSPro");
            gsproConnectButton.enabled = true;
        }
    }

    public void OnResponseMessage(int code, string message)
    {
        Debug.Log($"OnResponseMessage::{code}, {message}");
        // Only a code 200 reply with this exact text mutes the ready sound until the monitor next
        // reports not ready.
        if (message.Equals("Ball Data received"))
        {
            if(code == 200)
            {
                m_HasPlayedReadyEffect = true;
            }
        }
    }

    private void BTScanButton_Click()
    {
        // One button toggles scanning, and its label follows the new state.
        if (m_SQGConnector.IsScanning)
        {
            m_SQGConnector.StopScan();
            UpdateConsoleLog("Stop scan ...");
            UpdateBTScanButtonState(false);
            if(bleScanTimeCoroutine != null) {
                StopCoroutine(bleScanTimeCoroutine);
                bleScanTimeCoroutine = null;
            }
        }
        else
        {
            m_SQGConnector.StartScan();
            UpdateConsoleLog("Start scan ...");
            UpdateBTScanButtonState(true);
            bleScanTimeCoroutine = StartCoroutine(CheckBleConnectTimeOutCoroutine());
        }
    }

    IEnumerator CheckBleConnectTimeOutCoroutine() {
        // Real-time wait, so Time.timeScale does not affect the timeout.
        yield return new WaitForSecondsRealtime(10f);
        if(dropdown.options.Count == 0) {
            UpdateConsoleLog($"Make sure Bluetooth is available and the launch monitor is powered on.");
            // Called while still scanning, the click handler takes its stop branch and resets the
            // label.
            BTScanButton_Click();
        }
    }

    private void BTConnectButton_Click()
    {
        // When connected, detection is stopped first and the disconnect then runs on a thread-pool
        // task.
        if (m_SQGConnector.IsConnected)
        {
            if (m_SQGConnector.IsDetecting)
            {
                m_SQGConnector.Detect(0);
            }

            Task.Run(() =>
            {
                m_SQGConnector.Disconnect();
            });
        }
        else
        {
           
            // Any scan is stopped before connecting; the label is reset here directly, not through
            // UpdateBTScanButtonState.
            if (m_SQGConnector.IsScanning)
            {
                m_SQGConnector.StopScan();
                UpdateConsoleLog("Stop scan ...");
                scanButtonText.text = "Scan";
                if (bleScanTimeCoroutine != null)
                {
                    StopCoroutine(bleScanTimeCoroutine);
                    bleScanTimeCoroutine = null;
                }
            }
         
            // The device is chosen by the caption text, which UpdateBTItemDropdown fills with the
            // first scanned name.
            string name = dropdown.captionText.text;
            if (!string.IsNullOrEmpty(name))
            {
                Task.Run(() =>
                {
                    m_SQGConnector.Connect(name);
                });

                // Stays disabled until OnBluetoothConnected or OnBluetoothDisconnected calls
                // UpdateBTConnectButtonState.
                bleConnectButton.enabled = false;
            }
        }
    }

    private void GSProConnectButton_Click()
    {
        if(m_GSProConnector == null)
        {
            return;
        }
        // Does nothing when already connected.
        if (!m_GSProConnector.IsConnected)
        {
            m_GSProConnector.ConnectToGSPro();
        }
    }

    private void UpdateConsoleLog(string message)
    {
        // Keeps every line for the session and reassigns the whole text on each call.
        m_Log.AppendLine(message);
        consolText.text = m_Log.ToString();
    }

    private void UpdateBTItemDropdown(string name)
    {
        bool isAdded = false;
        // Names are compared exactly, so a device reported again during a scan is listed once.
        for (int i = 0; i < dropdown.options.Count; i++)
        {
            if (dropdown.options[i].text.Equals(name))
            {
                isAdded = true;
                break;
            }
        }

        if (isAdded)
        {
            return;
        }

        dropdown.options.Add(new TMP_Dropdown.OptionData(name));
        // Adding an option does not update the caption, so the first entry is shown by hand.
        if (dropdown.options.Count == 1)
        {
            dropdown.captionText.text = dropdown.options[0].text;
        }
        UpdateConsoleLog($"Scanned {name} ...");
    }

    private void UpdateBTCircleColor(bool isConnected)
    {
        bleCircle.color = isConnected ? Color.green : Color.red;
    }

    private void UpdateBTScanButtonState(bool isScanning)
    {
        scanButtonText.text = isScanning ? "Stop" : "Scan";
        scanButton.enabled = true;
    }

    private void UpdateBTConnectButtonState(bool isConnected)
    {
        bleConnectButtonText.text = isConnected ? "Disconnect" : "Connect";
        bleConnectButton.enabled = true;
    }

    private void UpdateGSProCircleColor(bool isConnected)
    {
        gsproCircle.color = isConnected ? Color.green : Color.red;
    }
}
