/*
 * Drives a shot-measuring device over Bluetooth LE through the DorvoRixBluetooth native calls and
 * fans its events out to registered IDorvoRixBLEMessageHandler listeners. Init opens the native
 * library and registers three callbacks; scanning, connecting and disconnecting then run on the
 * native side, whose connection callback starts service discovery and a 3-second status loop. Each
 * command is a small byte array stamped with a shared, wrapping sequence id and written inside a
 * frame prefixed with 17 to one write characteristic. Notifications arrive as hex text and are
 * dispatched on their second byte into ready, shot, mode and club reports, and a shot report
 * triggers a club-data request followed by a detect-off command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Velsalio.Services
{
    public class SQGConnector
    {
        /// <summary>
        /// Values follow the native connection state ints in declaration order, 0 to 3, because
        /// OnConnectionStateChanged casts the raw int directly.
        /// </summary>
        public enum ConnectionStatus
        {
            DISCONNECTED,
            CONNECTING,
            CONNECTED,
            DISCONNECTING,
        }

        /// <summary>
        /// Created lazily by AddHandler; every callback checks it for null, so events that arrive
        /// before the first AddHandler are dropped.
        /// </summary>
        private List<IDorvoRixBLEMessageHandler> m_Handlers;
        /// <summary>
        /// True only when _open returned 0; while it is false, StartScan calls Init again, whereas
        /// Connect and StopScan just return.
        /// </summary>
        private bool m_bInitialized = false;
        private bool m_bIsScanning = false;
        /// <summary>
        /// Set true on the first CONNECTED callback and false on DISCONNECTED; the flag also ends
        /// the status loop and gates Disconnect.
        /// </summary>
        private bool m_bIsConnected = false;
        /// <summary>
        /// Set by Detect, true for mode 1 and false for any other mode; a mode reply re-arms
        /// detection only while it is true.
        /// </summary>
        private bool m_bIsDetecting = false;
        /// <summary>
        /// Cleared by GetClubData and set once a club report is delivered, so only the first club
        /// reply after each request reaches handlers.
        /// </summary>
        private bool m_bSendClubData = false;
        /// <summary>
        /// Set when a shot report is delivered and cleared by the next ready report, so repeated
        /// shot notifications in between are ignored.
        /// </summary>
        private bool m_bSendShotData = false;

        /// <summary>
        /// Shared sequence counter, taken atomically; each command stores its low 8 bits, so ids
        /// wrap from 255 back to 0.
        /// </summary>
        private int _tx_id = 0;

        /// <summary>
        /// Characteristic that every command frame is written to.
        /// </summary>
        private readonly string k_WriteUUID = "86602101-6b7e-439a-bdd1-489a3213e9bb";

        /// <summary>
        /// Command templates reused on every send; bytes a command never writes stay 0, so each
        /// frame is zero-padded up to 8 command bytes.
        /// </summary>
        private byte[] _cmd_msg_detect = new byte[8];
        private byte[] _cmd_msg_club = new byte[8];
        private byte[] _cmd_msg_status = new byte[8];
        private byte[] _cmd_msg_getclub = new byte[8];              // 135

        /// <summary>
        /// One header byte plus one 8-byte command; its length, 9, is what _write receives.
        /// </summary>
        private byte[] _tx_cmd = new byte[9];

        /// <summary>
        /// Held in fields so the delegates stay reachable while the native side holds them; a
        /// delegate referenced only from native code can be garbage collected and then called.
        /// </summary>
        private DorvoRixBluetooth.ScanResultHandler m_ScanResultHandler;
        private DorvoRixBluetooth.ConnectionStateChangedHandler m_ConnectionStateChangedHandler;
        private DorvoRixBluetooth.CharacteristicValueChangedHandler m_CharacteristicValueChangedHandler;

        public bool IsScanning { get { return m_bIsScanning; } }
        public bool IsConnected { get { return m_bIsConnected; } }

        public bool IsDetecting { get { return m_bIsDetecting; } }

        /// <summary>
        /// Callbacks are registered even when _open fails, but m_bInitialized then stays false, so
        /// the next StartScan calls Init again.
        /// </summary>
        public void Init()
        {
            try
            {
                m_bInitialized = DorvoRixBluetooth._open() == 0;

                m_ScanResultHandler = OnScanResult;
                m_ConnectionStateChangedHandler = OnConnectionStateChanged;
                m_CharacteristicValueChangedHandler = OnCharacteristicValueChanged;

                DorvoRixBluetooth._setScanResultHandler(m_ScanResultHandler);
                DorvoRixBluetooth._setConnectionStateChangedHandler(m_ConnectionStateChangedHandler);
                DorvoRixBluetooth._setCharacteristicValueChangedHandler(m_CharacteristicValueChangedHandler);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Unregisters all three callbacks with null before closing the library, so native code
        /// stops using delegates that point into this object; it runs whenever the garbage
        /// collector finalizes the instance.
        /// </summary>
        ~SQGConnector()
        {
            try
            {
                DorvoRixBluetooth._setScanResultHandler(null);
                DorvoRixBluetooth._setConnectionStateChangedHandler(null);
                DorvoRixBluetooth._setCharacteristicValueChangedHandler(null);

                DorvoRixBluetooth._close();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Duplicates are allowed, so a handler added twice receives each event twice.
        /// </summary>
        public void AddHandler(IDorvoRixBLEMessageHandler handler)
        {
            if (m_Handlers == null)
            {
                m_Handlers = new List<IDorvoRixBLEMessageHandler>();
            }
            m_Handlers.Add(handler);
        }

        /// <summary>
        /// List.Remove takes out only the first occurrence, so a handler added twice needs two
        /// calls.
        /// </summary>
        public void RemoveHandler(IDorvoRixBLEMessageHandler handler)
        {
            if (m_Handlers != null && m_Handlers.Contains(handler))
            {
                m_Handlers.Remove(handler);
            }
        }

        /// <summary>
        /// Initializes on demand, so this is the one entry point that needs no prior Init; a
        /// repeated call while scanning returns early.
        /// </summary>
        public void StartScan()
        {
            if (!m_bInitialized)
                Init();

            if (m_bIsScanning)
                return;

            try
            {
                DorvoRixBluetooth._startScan(true);
                m_bIsScanning = true;
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Before initialization it returns without touching the native side, leaving m_bIsScanning
        /// as it was.
        /// </summary>
        public void StopScan()
        {
            if (m_bInitialized == false)
                return;

            try
            {
                DorvoRixBluetooth._stopScan();
                m_bIsScanning = false;
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// The name is passed as the address argument of _connect with its character count; the
        /// outcome is reported later through OnConnectionStateChanged, not by this method.
        /// </summary>
        public void Connect(string name)
        {
            if (m_bInitialized == false)
                return;

            // Scanning is stopped before connecting.
            if (m_bIsScanning)
            {
                try
                {
                    DorvoRixBluetooth._stopScan();
                    m_bIsScanning = false;
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }

            try
            {
                DorvoRixBluetooth._connect(name, name.Length);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Only asks the native side to disconnect; m_bIsConnected is cleared later, when the
        /// DISCONNECTED callback arrives.
        /// </summary>
        public void Disconnect()
        {
            if (!m_bIsConnected)
                return;

            try
            {
                DorvoRixBluetooth._disconnect();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Command 0x81 carries the next sequence id in byte 1 and the mode in byte 2.
        /// </summary>
        public void Detect(int mode)
        {
            _cmd_msg_detect[0] = 0x81;
            // Increment returns the new value, so subtracting 1 stamps the value before the
            // increment: with _tx_id at 5 this byte gets 5 and the counter becomes 6.
            _cmd_msg_detect[1] = (byte)((Interlocked.Increment(ref _tx_id) - 1) & 0xff);
            _cmd_msg_detect[2] = (byte)mode;

            this.m_bIsDetecting = mode == 1; 

            SendCommand(_cmd_msg_detect);
        }

        /// <summary>
        /// Two-pass read: the first _read with no buffer yields the value's size, the second fills
        /// a buffer one byte larger. When the first result is 0 or less, it is returned without a
        /// second read.
        /// </summary>
        public int Read(string uuid, out byte[] data)
        {
            data = null;

            int length = 0;
            int result = 0;

            result = DorvoRixBluetooth._read(uuid, uuid.Length, ref data, ref length);
            Debug.Log(string.Format("{0}, {1}", result, length));
            if (result > 0)
            {
                length = result;
                data = new byte[length + 1];
                result = DorvoRixBluetooth._read(uuid, uuid.Length, ref data, ref length);
                // Example: a first result of 36 gives a 37-byte buffer; if the second read also
                // returns 36, index 36 receives the terminating 0.
                data[result] = 0;
                Debug.Log(data);
            }

            return result;
        }

        /// <summary>
        /// Reads a fixed characteristic and decodes the first length bytes with the platform
        /// default encoding, which leaves out the trailing 0 added by Read; returns an empty string
        /// when Read gives 0 or less.
        /// </summary>
        public string GetDeviceUuid()
        {
            int length;
            byte[] buffer;

            length = Read("86602001-6b7e-439a-bdd1-489a3213e9bb", out buffer);
            if (length > 0)
            {
                var dst = new byte[length];
                Array.Copy(buffer, dst, length);

                return System.Text.Encoding.Default.GetString(dst);
            }

            return string.Empty;
        }

        /// <summary>
        /// Command 0x82: byte 2 takes club_num, byte 3 club_sel and byte 4 handed, each cut to its
        /// low 8 bits by the byte cast.
        /// </summary>
        public void SetClub(int handed, int club_sel, int club_num)
        {
            _cmd_msg_club[0] = 0x82;
            _cmd_msg_club[1] = (byte)((Interlocked.Increment(ref _tx_id) - 1) & 0xff);
            _cmd_msg_club[2] = (byte)club_num;
            _cmd_msg_club[3] = (byte)club_sel;
            _cmd_msg_club[4] = (byte)handed;

            SendCommand(_cmd_msg_club);
        }

        /// <summary>
        /// Command 0x87; clearing m_bSendClubData first lets the next club reply through to
        /// handlers.
        /// </summary>
        private void GetClubData()
        {
            m_bSendClubData = false;

            _cmd_msg_getclub[0] = 0x87;
            _cmd_msg_getclub[1] = (byte)((Interlocked.Increment(ref _tx_id) - 1) & 0xff);

            SendCommand(_cmd_msg_getclub);
        }

        private void SendCommand(byte[] cmd)
        {
            // Every command frame starts with 17, the same header value the notification decoder
            // matches.
            // The frame buffer is shared by every thread that sends, so one frame is built and
            // written at a time.
            lock (_tx_cmd)
            {
                _tx_cmd[0] = 17;

                // Copies the command into bytes 1 to 8; every caller passes an 8-byte array, which
                // fills the frame exactly.
                Array.Copy(cmd, 0, _tx_cmd, 1, cmd.Length);

                try
                {
                    DorvoRixBluetooth._write(k_WriteUUID, k_WriteUUID.Length, _tx_cmd, _tx_cmd.Length);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        #region Callbacks

        /// <summary>
        /// Forwards each scan result to every handler in registration order.
        /// </summary>
        private void OnScanResult(
            [In][MarshalAs(UnmanagedType.LPWStr)] string addr, int addrLength,
            [In][MarshalAs(UnmanagedType.LPWStr)] string name, int nameLength, int rssi)
        {
            if (m_Handlers != null)
            {
                for (int i = 0; i < m_Handlers.Count; i++)
                    m_Handlers[i].OnScanResult(addr, addrLength, name, nameLength, rssi);
            }
        }

        /// <summary>
        /// CONNECTING and DISCONNECTING are accepted without action, and an int outside 0 to 3
        /// matches no case and is ignored.
        /// </summary>
        private void OnConnectionStateChanged(int state)
        {
            switch ((ConnectionStatus)state)
            {
                case ConnectionStatus.DISCONNECTED:
                    // Clearing the flag also makes the status loop exit after its current 3-second
                    // wait.
                    m_bIsConnected = false;
                    if (m_Handlers != null)
                    {
                        for (int i = 0; i < m_Handlers.Count; i++)
                            m_Handlers[i].OnBluetoothDisconnected();
                    }
                    break;

                case ConnectionStatus.CONNECTING:
                    break;

                case ConnectionStatus.CONNECTED:
                    if (m_Handlers != null)
                    {
                        for (int i = 0; i < m_Handlers.Count; i++)
                            m_Handlers[i].OnBluetoothConnected();
                    }

                    // Service discovery runs on the thread pool so that this callback returns
                    // without waiting for it.
                    Task.Run(() =>
                    {
                        // To read the service
                        DorvoRixBluetooth._discoverServices();
                    });

                    // Guarding on the flag keeps a repeated CONNECTED callback from starting a
                    // second status loop.
                    if (!m_bIsConnected)
                    {
                        m_bIsConnected = true;
                        // Sends a status command every 3 s until disconnected, off the main
                        // thread; SendCommand writes one frame at a time.
                        Task.Run(async () =>
                        {
                            while (m_bIsConnected)
                            {
                                await Task.Delay(3000);

                                _cmd_msg_status[0] = 0x83;
                                _cmd_msg_status[1] = (byte)((Interlocked.Increment(ref _tx_id) - 1) & 0xff);
                                SendCommand(_cmd_msg_status);
                            }
                        });
                    }
                    break;

                case ConnectionStatus.DISCONNECTING:
                    break;
            }
        }

        /// <summary>
        /// Parses the value from hex text, keeps only notifications from one characteristic, splits
        /// off the first byte as the header and dispatches header-17 packets on their first payload
        /// byte; other headers are ignored.
        /// </summary>
        private void OnCharacteristicValueChanged(
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength,
            [In][MarshalAs(UnmanagedType.LPWStr)] string value, int valueLength)
        {
            byte[] response = HexStringToByteArray(value);

            // The UUID is matched case-insensitively, with or without surrounding braces.
            if (string.Equals(uuid, "86602102-6b7e-439a-bdd1-489a3213e9bb", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uuid, "{86602102-6b7e-439a-bdd1-489a3213e9bb}", StringComparison.OrdinalIgnoreCase))
            {
                if (response.Length < 1)
                    return;

                // Example: hex text starting "1101" gives response[0] = 0x11, which is 17, and
                // pkt[0] = 0x01, a ready report.
                byte[] pkt = new byte[(response.Length - 1)];
                Buffer.BlockCopy(response, 1, pkt, 0, response.Length - 1);
                byte hdr = response[0];

                switch (hdr)
                {
                    case 17:
                        {
                            if (pkt[0] == 0x01)
                            {
                                bool Golfer = false;
                                bool Club = false;

                                // A value of 100 in byte 2 leaves both flags false; otherwise each
                                // flag is true only for the value 1.
                                if (pkt[2] != 100)
                                {
                                    Golfer = pkt[2] == 0x01;
                                    Club = pkt[3] == 0x01;
                                }

                                // The first argument is the pkt[3] flag and the second is the
                                // pkt[2] flag.
                                if (m_Handlers != null)
                                {
                                    for (int i = 0; i < m_Handlers.Count; i++)
                                        m_Handlers[i].OnReadyData(Club, Golfer);
                                }

                                // A ready report re-opens the gate for the next shot report.
                                m_bSendShotData = false;
                            }
                            else if (pkt[0] == 0x02)
                            {
                                if (m_bSendShotData == true)
                                    return;

                                m_bSendShotData = true;

                                // Each field is a 16-bit value read by BitConverter in machine
                                // byte order; -32768 becomes 0, and other values are scaled, so
                                // 1234 at offset 2 gives a speed of 12.34 while the spin fields
                                // are used unscaled.
                                short sval = BitConverter.ToInt16(pkt, 2);
                                float speedMph = (sval == -32768) ? 0 : (sval / 100.0f);
                                sval = BitConverter.ToInt16(pkt, 4);
                                float hAngleDeg = (sval == -32768) ? 0 : (sval / 100.0f);
                                sval = BitConverter.ToInt16(pkt, 6);
                                float vAngleDeg = (sval == -32768) ? 0 : (sval / 100.0f);
                                sval = BitConverter.ToInt16(pkt, 8);
                                float spinRpm = (sval == -32768) ? 0 : (sval / 1.0f);
                                sval = BitConverter.ToInt16(pkt, 10);
                                float spinAxisDeg = (sval == -32768) ? 0 : (sval / 100.0f);
                                sval = BitConverter.ToInt16(pkt, 12);
                                float sidespinRpm = (sval == -32768) ? 0 : (sval / 1.0f);
                                sval = BitConverter.ToInt16(pkt, 14);
                                float backspinRpm = (sval == -32768) ? 0 : (sval / 1.0f);

                                // Arguments follow the handler's order: vertical angle from offset
                                // 6 comes before horizontal angle from offset 4, and backspin from
                                // offset 14 before sidespin from offset 12.
                                if (m_Handlers != null)
                                {
                                    for (int i = 0; i < m_Handlers.Count; i++)
                                        m_Handlers[i].OnShotData(speedMph, vAngleDeg, hAngleDeg, spinRpm, spinAxisDeg, backspinRpm, sidespinRpm);
                                }

                                // Requests club data, waits 100 ms on the callback thread, then
                                // sends detect mode 0, which clears m_bIsDetecting.
                                GetClubData();
                                Thread.Sleep(100);

                                Detect(0);
                            }
                            else if (pkt[0] == 0x03)
                            {
                                // While detecting, a mode reply below 3 in byte 2 sends detect
                                // mode 1 again with a new sequence id.
                                int modeRspCode = pkt[2];
                                if (m_bIsDetecting)
                                {
                                    if (modeRspCode < 3)
                                    {
                                        Detect(1);
                                    }
                                }
                            }
                            else if (pkt[0] == 0x07)
                            {
                                // Ignores club replies after the first one for each GetClubData
                                // request.
                                if (m_bSendClubData == true)
                                    return;

                                float club_path;
                                float club_face;
                                float club_dynl;
                                float club_attk;

                                // Uses the same 16-bit decoding as the shot report, with all four
                                // values divided by 100; the third field is attack angle and the
                                // fourth is dynamic loft.
                                short sval = BitConverter.ToInt16(pkt, 2);
                                club_path = (sval == -32768) ? 0 : (sval / 100.0f);
                                sval = BitConverter.ToInt16(pkt, 4);
                                club_face = (sval == -32768) ? 0 : (sval / 100.0f);
                                sval = BitConverter.ToInt16(pkt, 6);
                                club_attk = (sval == -32768) ? 0 : (sval / 100.0f);
                                sval = BitConverter.ToInt16(pkt, 8);
                                club_dynl = (sval == -32768) ? 0 : (sval / 100.0f);

                                if (m_Handlers != null)
                                {
                                    for (int i = 0; i < m_Handlers.Count; i++)
                                        m_Handlers[i].OnClubData(club_path, club_face, club_attk, club_dynl);
                                }

                                m_bSendClubData = true;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Converts two hex characters per byte by stepping through even indices, so "0A11" gives
        /// {10, 17}.
        /// </summary>
        private byte[] HexStringToByteArray(string s)
        {
            return Enumerable.Range(0, s.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(s.Substring(x, 2), 16)).ToArray();
        }

        #endregion
    }
}
