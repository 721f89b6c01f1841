/*
 * Declares the P/Invoke surface of a native Bluetooth LE library loaded as "plugin", every entry
 * using the cdecl calling convention. SQGConnector calls _open, registers managed callbacks
 * through the _set...Handler functions, then scans, connects, discovers services and reads or
 * writes characteristics addressed by UUID strings. Strings cross the boundary as UTF-16 pointers
 * beside an explicit character count, and results come back as int codes that callers interpret.
 * The native side keeps each registered delegate, so the caller must hold it in a managed field
 * for as long as it is registered.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace Velsalio.Services
{
    public static class DorvoRixBluetooth
    {
        public delegate void ScanStateChangedHandler(
            int state);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setScanStateChangedHandler(
            ScanStateChangedHandler cbHandler);

        /// <summary>
        /// Called for each discovered device with its address and name as UTF-16 strings plus their
        /// character counts, and the signal strength; SQGConnector forwards all five values
        /// unchanged to its handlers.
        /// </summary>
        public delegate void ScanResultHandler(
            [In][MarshalAs(UnmanagedType.LPWStr)] string addr, int addrLength,
            [In][MarshalAs(UnmanagedType.LPWStr)] string name, int nameLength, int rssi);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setScanResultHandler(
            ScanResultHandler cbHandler);

        /// <summary>
        /// SQGConnector casts the int state to its ConnectionStatus enum, so 0 to 3 mean
        /// disconnected, connecting, connected and disconnecting.
        /// </summary>
        public delegate void ConnectionStateChangedHandler(
            int state);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setConnectionStateChangedHandler(
            ConnectionStateChangedHandler cbHandler);

        public delegate void ServiceDiscoveredHandler(
            int type,
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setServiceDiscoveredHandler(
            ServiceDiscoveredHandler cbHandler);

        /// <summary>
        /// Delivers a characteristic's new value as text; SQGConnector parses it as hexadecimal,
        /// two characters per byte.
        /// </summary>
        public delegate void CharacteristicValueChangedHandler(
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength,
            [In][MarshalAs(UnmanagedType.LPWStr)] string value, int valueLength);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setCharacteristicValueChangedHandler(
            CharacteristicValueChangedHandler cbHandler);

        /// <summary>
        /// Raw-byte variant; SizeParamIndex = 3 marshals value with its length, valueLength.
        /// </summary>
        public delegate void NotificationHandler(
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength,
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] value, int valueLength);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setNotificationHandler(
            NotificationHandler cbHandler);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _open();

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _close();

        /// <summary>
        /// SQGConnector passes true for enableFilter at its one call site.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _startScan(bool enableFilter);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _stopScan();

        /// <summary>
        /// A bool return without MarshalAs is marshalled as a 4-byte Win32 BOOL, so the native
        /// function has to return a 32-bit value.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _isConnected();

        /// <summary>
        /// addrLength is the string's character count; SQGConnector passes the device name it was
        /// given together with name.Length.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _connect(
            [In][MarshalAs(UnmanagedType.LPWStr)] string addr, int addrLength);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _disconnect();

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _discoverServices();

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _enableNotification(
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _disableNotification(
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength);

        /// <summary>
        /// These parameterless overloads sit beside the per-UUID pair above, so which one is called
        /// depends only on whether a UUID is passed.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _enableNotification();

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _disableNotification();

        /// <summary>
        /// SQGConnector.Read calls this twice: first with a null array and zero length, taking a
        /// positive return as the needed size, then with a buffer one byte larger to receive the
        /// bytes.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _read(
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength,
            [In, Out][MarshalAs(UnmanagedType.LPArray)] ref byte[] value, ref int valueLength);

        /// <summary>
        /// SQGConnector sends every command through here as a 9-byte frame to one fixed UUID.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _write(
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength,
            [In][MarshalAs(UnmanagedType.LPArray)] byte[] value, int valueLength);
        
        /// <summary>
        /// Sends data together with a file name and a progress callback that reports a state, a
        /// total and a current count.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _writeChunk(
            [In][MarshalAs(UnmanagedType.LPWStr)] string uuid, int uuidLength,
            [In][MarshalAs(UnmanagedType.LPArray)] byte[] value, int valueLength,
            [In][MarshalAs(UnmanagedType.LPWStr)] string filename, int filenameLength,
            DownloadProgressHandler cbHandler);

        public delegate void DownloadProgressHandler(
            int state,
            int total,
            int current);
    }
}
