/*
 * Bridges a Bluetooth device connector (m_SQGConnector) and a TCP simulator connector
 * (m_AwsomeConnector) through one small UI panel. Callbacks from the device are turned into
 * message objects, serialized with Newtonsoft.Json and forwarded only while the simulator link
 * reports IsConnected; otherwise they are dropped, not queued. Commands from the simulator drive
 * club selection and detection on the device, and player-data and arm commands are answered with
 * an ack. Shot data is cached by OnShotData and sent only once OnClubData follows. The last shot
 * and ready messages are kept so a failed ack can resend them, and every status line is appended
 * to an on-screen log.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Velsalio;
using Velsalio.Models;
using Velsalio.Services;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AwsomeGolfManager : MonoBehaviour, IDorvoRixMessageHandler, IDorvoRixBLEMessageHandler
{
    #region Inspector

    [Header("Scan Button")]
    [SerializeField] private Button scanButton;
    [SerializeField] private TMP_Text scanButtonText;

    [Space]
    [Header("Bluetooth List Dropdown")]
    [SerializeField] private TMP_Dropdown dropdown;

    [Space]
    [Header("Bluetooth Connect Button")]
    [SerializeField] private Button bleConnectButton;
    [SerializeField] private TMP_Text bleConnectButtonText;

    [Space]
    [Header("Bluetooth Connection State Circle")]
    [SerializeField] private Image bleCircle;

    [Space]
    [Header("Awsome Connect Button")]
    [SerializeField] private Button awsomeConnectButton;
    [SerializeField] private TMP_Text awsomeConnectButtonText;

    [Space]
    [Header("Awsome Connection State Circle")]
    [SerializeField] private Image awsomeCircle;

    [Space]
    [Header("Console log")]
    [SerializeField] private TMP_Text consolText;
    #endregion

    #region Private Fields
    private AwsomeGolfConnector m_AwsomeConnector;
    private SQGConnector m_SQGConnector;
    private StringBuilder m_Log = new StringBuilder();
    /// <summary>
    /// Metres-per-second to miles-per-hour factor that OnShotData multiplies the incoming speed by;
    /// for example, 50 m/s becomes about 111.8 mph.
    /// </summary>
    private readonly float k_ms2mph = 2.23694f;
    #endregion

    /// <summary>
    /// Handle of the 10-second scan timeout started by BTScanButton_Click, kept so that stopping a
    /// scan or receiving a scan result can cancel the timeout before it fires.
    /// </summary>
    private Coroutine bleScanTimeCoroutine;

    #region Unity Lifecycle

    /// <summary>
    /// Connectors are created and handlers registered here, before Start runs, because Start
    /// immediately asks the simulator connector to connect.
    /// </summary>
    private void Awake()
    {
        // Forces a 360 by 450 windowed player.
        Screen.SetResolution(360, 450, false);

        m_AwsomeConnector = new AwsomeGolfConnector();
        m_AwsomeConnector.AddHandler(this);

        m_SQGConnector = new SQGConnector();
        m_SQGConnector.Init();
        m_SQGConnector.AddHandler(this);

        scanButton.onClick.AddListener(BTScanButton_Click);
        bleConnectButton.onClick.AddListener(BTConnectButton_Click);
        awsomeConnectButton.onClick.AddListener(awsomeConnectButton_Click);
    }

    private void Start()
    {
        // Connects to the simulator automatically on launch; the button stays available for
        // reconnecting, since OnTCPConnectionStateChanged re-enables it when the link drops.
        awsomeConnectButton_Click();
    }

    private void OnDestroy()
    {
        // The Unity null check on this guards against a destroyed object; handlers are removed so
        // no callbacks reach a dead component, and the simulator link is closed.
        if (m_AwsomeConnector != null && this != null)
        {
            m_AwsomeConnector.RemoveHandler(this);
            m_AwsomeConnector.Disconnect();
        }

        if (m_SQGConnector != null && this != null)
        {
            m_SQGConnector.RemoveHandler(this);
            m_SQGConnector.Disconnect();
        }
    }

    #endregion

    #region Bluetooth Connection

    /// <summary>
    /// Turns the circle green, relabels the button to Disconnect and re-enables it after
    /// BTConnectButton_Click disabled it, then reports the device as connected if the simulator
    /// link is up.
    /// </summary>
    public void OnBluetoothConnected()
    {
        UpdateBTCircleColor(true);
        UpdateBTConnectButtonState(true);
        UpdateConsoleLog("Connected bluetooth");

        var deviceStatus = new SQGDeviceStatus("True", "Ok");
        string serializedJson = JsonConvert.SerializeObject(deviceStatus);
        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(serializedJson);
        }
    }

    /// <summary>
    /// Mirror of OnBluetoothConnected that reports a False status and relabels the button to
    /// Connect.
    /// </summary>
    public void OnBluetoothDisconnected()
    {
        UpdateBTCircleColor(false);
        UpdateBTConnectButtonState(false);
        UpdateConsoleLog("Disconnected bluetooth");

        var deviceStatus = new SQGDeviceStatus("False", "Ok");
        string serializedJson = JsonConvert.SerializeObject(deviceStatus);
        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(serializedJson);
        }

    }

    /// <summary>
    /// Each result adds the name to the dropdown at most once and cancels the pending scan timeout,
    /// so the no-device hint is not shown once anything has been found.
    /// </summary>
    public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
    {
        UpdateBTItemDropdown(name);
        if (bleScanTimeCoroutine != null)
        {
            StopCoroutine(bleScanTimeCoroutine);
        }        
    }
    #endregion
    
    #region DorvoRix Data
    /// <summary>
    /// Last ready-state message built; used both to suppress repeats and to resend after a failed
    /// ack.
    /// </summary>
    private SQGMessage _readyMessage;

    /// <summary>
    /// Sends only when the state changes. Example: if the last command was Ready and isReady is
    /// true, true == true, so it returns; if isReady is false, false == true is false, so a
    /// NotReady message is built, stored and sent. The first call always builds a message because
    /// nothing is cached yet.
    /// </summary>
    public void OnReadyData(bool hasFind, bool isReady)
    {
        if (_readyMessage != null)
        {
            if (isReady == _readyMessage.Command.Equals("Ready"))
            {
                return;
            }
        }

        _readyMessage = new SQGMessage();
        _readyMessage.Command = isReady ? "Ready" : "NotReady";
        string serializedJson = JsonConvert.SerializeObject(_readyMessage);
        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(serializedJson);
        }
    }

    /// <summary>
    /// Shot awaiting its club data: OnShotData replaces it, OnClubData completes and sends it, and
    /// OnAckMessage resends it after a failed SendShot ack.
    /// </summary>
    private SQGShotData _shotData;

    /// <summary>
    /// Stores ball data only; nothing is sent until OnClubData arrives for this shot.
    /// </summary>
    public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside)
    {
        Debug.Log("\n-------------------------------------------------------------------------------------------------");

        // Conversion happens before clamping, so the speed limit of 223.694 below is in mph, equal
        // to 100 m/s.
        speed *= k_ms2mph;

        _shotData = new SQGShotData(null, null);
        // Each value is clamped to a fixed range. For example, a converted speed of 240 mph is
        // stored as 223.694, and a launch angle of -3 is stored as 0.
        _shotData.BallData = new BallData(Mathf.Clamp(speed, 0f, 223.694f),
            Mathf.Clamp(angle, 0f, 70f),
            Mathf.Clamp(dir, -40f, 40f),
            Mathf.Clamp(srate, 0f, 12000f),
            Mathf.Clamp(saxis, -90f, 90f),
            Mathf.Clamp(sback, -2000f, 12000f),
            Mathf.Clamp(sside, -6000f, 6000f));
    }

    /// <summary>
    /// Club data arriving with no cached shot is ignored. The shot stays cached after it is sent,
    /// so a later failed SendShot ack can still resend it.
    /// </summary>
    public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
    {
        if (_shotData == null)
        {
            return;
        }

        // The constructor takes face angle, attack angle, path and then dynamic loft, which is a
        // different order from this method's parameters.
        _shotData.ClubData = new ClubData(Mathf.Clamp(faceAngle, 0f, 100f),
            Mathf.Clamp(attackAngle, -40f, 40f),
            Mathf.Clamp(path, -40f, 40f),
            Mathf.Clamp(dynamicLoft, 0f, 90f));

        string serializedJson = JsonConvert.SerializeObject(_shotData);

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(serializedJson);
        }

        Debug.Log(string.Format("OnClubData::{0}, {1}, {2}, {3}", path, faceAngle, attackAngle, dynamicLoft));
    }
    #endregion

    #region DorvoRix Message
    /// <summary>
    /// Club settings last pushed to the device; -1 means none yet, so the first known club always
    /// triggers SetClub.
    /// </summary>
    private int m_Handed = -1;
    private int m_ClubNum = -1;
    private int m_RealSel = -1;

    /// <summary>
    /// Club names from player-data messages are looked up here with exact, case-sensitive matching,
    /// and several names share identical settings.
    /// </summary>
    private readonly Dictionary<string, ClubInfo> m_ClubDic =
        new Dictionary<string, ClubInfo>()
        {
            {"Driver",          new ClubInfo(ClubInfo.ClubType.driver, 6, 2, 2)},
            {"2 Wood",          new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3)},
            {"3 Wood",          new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3)},
            {"4 Wood",          new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3)},
            {"2 Hybrid",        new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3)},
            {"3 Hybrid",        new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3)},
            {"5 Wood",          new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5)},
            {"6 Wood",          new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5)},
            {"7 Wood",          new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5)},
            {"4 Hybrid",        new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3)},
            {"5 Hybrid",        new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3)},
            {"3 Iron",          new ClubInfo(ClubInfo.ClubType.iron4, 4, 0, 4)},
            {"4 Iron",          new ClubInfo(ClubInfo.ClubType.iron4, 4, 0, 4)},
            {"5 Iron",          new ClubInfo(ClubInfo.ClubType.iron5, 4, 0, 5)},
            {"6 Iron",          new ClubInfo(ClubInfo.ClubType.iron6, 4, 0, 6)},
            {"7 Iron",          new ClubInfo(ClubInfo.ClubType.iron7, 4, 0, 7)},
            {"8 Iron",          new ClubInfo(ClubInfo.ClubType.iron8, 4, 0, 8)},
            {"9 Iron",          new ClubInfo(ClubInfo.ClubType.iron9, 4, 0, 9)},
            {"Pitching Wedge",  new ClubInfo(ClubInfo.ClubType.P_Wedge, 4, 0, 10)},
            {"Gap Wedge",       new ClubInfo(ClubInfo.ClubType.A_Wedge, 4, 0, 11)},
            {"Sand Wedge",      new ClubInfo(ClubInfo.ClubType.S_Wedge, 4, 0, 12)},
            {"Lob Wedge",       new ClubInfo(ClubInfo.ClubType.S_Wedge, 4, 0, 12)},
            {"Putter",          new ClubInfo(ClubInfo.ClubType.putter, 7, 3,1)},
        };

    /// <summary>
    /// "Left" maps to handedness 1 and any other value to 0. An empty club name returns before
    /// detection or ack. SetClub runs only when handedness, num or realSel differs from the cached
    /// values, so repeating the same club does not reconfigure the device.
    /// </summary>
    public void OnPlayerDataMessage(string handed, string clubType)
    {
        Debug.Log("OnPlayerDataMessage:: " + handed + ", " + clubType);
        var handedCode = handed.Equals("Left") ? 1 : 0;
        if (string.IsNullOrEmpty(clubType))
        {
            return;
        }

        ClubInfo clubInfo;
        if (m_ClubDic.TryGetValue(clubType, out clubInfo))
        {
            if (m_Handed != handedCode || m_ClubNum != clubInfo.num || m_RealSel != clubInfo.realSel)
            {
                m_SQGConnector.SetClub(handedCode, clubInfo.realSel, clubInfo.num);
                m_Handed = handedCode;
                m_ClubNum = clubInfo.num;
                m_RealSel = clubInfo.realSel;
            }
        }

        // This also runs for unknown club names, so the device still starts detecting with its
        // previous club.
        if (!m_SQGConnector.IsDetecting)
        {
            m_SQGConnector.Detect(1);
        }

        var ack = new SQGAck("PlayerData", "Ok");
        string serializedJson = JsonConvert.SerializeObject(ack);

        UpdateConsoleLog("> " + serializedJson);

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(serializedJson);
        }
    }

    /// <summary>
    /// Detection starts on arm and stops on disarm only when the current state differs, but the Arm
    /// or Disarm ack is sent every time.
    /// </summary>
    public void OnArmMessage(bool isArm)
    {
        Debug.Log(string.Format("OnArmMessage:: {0}", isArm));
        if (!m_SQGConnector.IsDetecting && isArm)
        {
            m_SQGConnector.Detect(1);
        }
        else if (m_SQGConnector.IsDetecting && !isArm)
        {
            m_SQGConnector.Detect(0);
        }

        var ack = new SQGAck(isArm ? "Arm" : "Disarm", "Ok");
        string serializedJson = JsonConvert.SerializeObject(ack);
        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(serializedJson);
        }
    }

    public void OnShotCompleteMessage()
    {
        Debug.Log("OnShotCompleteMessage");
    }

    /// <summary>
    /// Only the Bluetooth side is closed; the simulator link stays open.
    /// </summary>
    public void OnDisconnectMessage()
    {
        Debug.Log("OnDisconnectMessage");

        if (m_SQGConnector != null && m_SQGConnector.IsConnected)
        {
            m_SQGConnector.Disconnect();
        }
    }

    /// <summary>
    /// Any status other than exactly "Ok" resends the cached message named by received: SendShot
    /// resends _shotData, while Ready or NotReady resends _readyMessage. All other acks are only
    /// logged.
    /// </summary>
    public void OnAckMessage(string received, string status)
    {
        Debug.Log("OnAckMessage::" + received + ", " + status);
        if (!status.Equals("Ok"))
        {
            if (received.Equals("SendShot"))
            {
                if (_shotData != null)
                {
                    string serializedJson = JsonConvert.SerializeObject(_shotData);
                    UpdateConsoleLog("Retry to send shot data");
                    if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
                    {
                        m_AwsomeConnector.SendMessage(serializedJson);
                    }
                }
            }
            else if (received.Equals("Ready") || received.Equals("NotReady"))
            {
                if (_readyMessage != null)
                {
                    string serializedJson = JsonConvert.SerializeObject(_readyMessage);
                    UpdateConsoleLog("Retry to send ready");
                    if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
                    {
                        m_AwsomeConnector.SendMessage(serializedJson);
                    }
                }
            }
        }
    }

    /// <summary>
    /// When the device is not connected, the reply carries an empty type and id, so the simulator
    /// still gets an answer.
    /// </summary>
    public void OnGetDeviceInfoMessage()
    {
        string deviceType = string.Empty;
        string deviceUdid = string.Empty;

        if (m_SQGConnector != null && m_SQGConnector.IsConnected)
        {
            deviceType = "DorvoRix";
            deviceUdid = m_SQGConnector.GetDeviceUuid();
        }

        Debug.Log("OnGetDeviceInfoMessage:: " + deviceType + ", " + deviceUdid);

        var deviceInfo = new SQGDeviceInfo(deviceType, deviceUdid);
        string serializedJson = JsonConvert.SerializeObject(deviceInfo);

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(serializedJson);
        }
    }
    #endregion

    #region Awsome Connection

    /// <summary>
    /// While connected, the connect button stays disabled and a heartbeat loop runs on a
    /// thread-pool task.
    /// </summary>
    public void OnTCPConnectionStateChanged(bool isConnected)
    {
        UpdateAwsomeCircleColor(isConnected);
        if (isConnected)
        {
            UpdateConsoleLog("Connected AwsomeGolf");
            awsomeConnectButton.enabled = false;

            if (m_AwsomeConnector.IsConnected)
            {
                // Sends HeartBeat every 10 seconds, the first one 10 seconds after connecting,
                // until IsConnected turns false. The JSON is serialized once and reused for every
                // send.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    var heartBeat = new SQGMessage();
                    heartBeat.Command = "HeartBeat";
                    string serializedJson = JsonConvert.SerializeObject(heartBeat);

                    while (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
                    {
                        await System.Threading.Tasks.Task.Delay(10000);
                        m_AwsomeConnector.SendMessage(serializedJson);
                    }
                });
            }
        }
        else
        {
            UpdateConsoleLog("Disconnected from AwsomeGolf");
            awsomeConnectButton.enabled = true;
        }
    }

    #endregion

    #region Button Action

    /// <summary>
    /// Toggles scanning on IsScanning; the stop branch also cancels the timeout.
    /// </summary>
    private void BTScanButton_Click()
    {
        if (m_SQGConnector.IsScanning)
        {
            m_SQGConnector.StopScan();
            UpdateConsoleLog("Stop scan ...");
            UpdateBTScanButtonState(false);
            if (bleScanTimeCoroutine != null)
            {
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

    /// <summary>
    /// Waits 10 seconds of real time, unaffected by Time.timeScale. If the dropdown is still empty,
    /// it logs a hint and calls BTScanButton_Click, which takes the stop branch while scanning is
    /// still on.
    /// </summary>
    private IEnumerator CheckBleConnectTimeOutCoroutine()
    {
        yield return new WaitForSecondsRealtime(10f);
        if (dropdown.options.Count == 0)
        {
            UpdateConsoleLog("Make sure Bluetooth is available and the launch monitor is powered on.");
            BTScanButton_Click();
        }
    }

    /// <summary>
    /// Toggles on IsConnected. Disconnecting first stops detection and then runs Disconnect on a
    /// pool thread, so the click handler returns without waiting. Connecting stops any scan and its
    /// timeout first.
    /// </summary>
    private void BTConnectButton_Click()
    {
        if (m_SQGConnector.IsConnected)
        {
            if (m_SQGConnector.IsDetecting)
            {
                m_SQGConnector.Detect(0);
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                m_SQGConnector.Disconnect();
            });

            return;
        }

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

        // The caption holds the selected name and stays empty until UpdateBTItemDropdown fills it;
        // with no name, nothing happens. The button stays disabled until a Bluetooth callback
        // re-enables it.
        var name = dropdown.captionText.text;
        if (!string.IsNullOrEmpty(name))
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                m_SQGConnector.Connect(name);
            });
            bleConnectButton.enabled = false;
        }
    }

    /// <summary>
    /// Starts a connect only when the link is down; the result arrives through
    /// OnTCPConnectionStateChanged.
    /// </summary>
    private void awsomeConnectButton_Click()
    {
        if (m_AwsomeConnector == null)
        {
            return;
        }

        if (!m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.ConnectToAwsomeGolf();
        }


    }
    #endregion

    #region UI update

    /// <summary>
    /// The whole accumulated log is written back on every call, so the text holds every message
    /// since start-up.
    /// </summary>
    private void UpdateConsoleLog(string message)
    {
        m_Log.AppendLine(message);
        consolText.text = m_Log.ToString();
    }

    /// <summary>
    /// Adds a scanned name once, matched by exact text. The first option is copied into the caption
    /// so that BTConnectButton_Click, which connects by caption text, has a name without the list
    /// being opened.
    /// </summary>
    private void UpdateBTItemDropdown(string name)
    {
        bool isAdded = false;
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
        if (dropdown.options.Count == 1)
        {
            dropdown.captionText.text = dropdown.options[0].text;
        }

        UpdateConsoleLog("Scanned " + name + " ...");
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

    private void UpdateAwsomeCircleColor(bool isConnected)
    {
        awsomeCircle.color = isConnected ? Color.green : Color.red;
    }
    #endregion
}
