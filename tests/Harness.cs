using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Velsalio.Services;
using Xunit;

/// <summary>
/// One run of the player, with its own data folder and device stand-in settings.
/// </summary>
public sealed class Harness : IDisposable
{
    // Every player stays reachable: a collected SQGConnector's finalizer would close the one
    // device stand-in under the tests that follow.
    private static readonly List<UnityPlayer> s_Players = new List<UnityPlayer>();

    public readonly UnityPlayer Player = new UnityPlayer();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "velsalio-" + Guid.NewGuid().ToString("N"));

    public Harness(string deviceNames = "DorvoRix")
    {
        s_Players.Add(Player);
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Folder);
        Environment.SetEnvironmentVariable("DORVORIX_NAMES", deviceNames);
        Environment.SetEnvironmentVariable("DORVORIX_SHOTS", Path.Combine(Folder, "shots.txt"));
        Environment.SetEnvironmentVariable("DORVORIX_SERIAL", "SN-1");
        Environment.SetEnvironmentVariable("DORVORIX_LOG", Path.Combine(Folder, "device.log"));
        // Nothing listens on port 9, so by default there is no config server.
        Environment.SetEnvironmentVariable(Scenes.k_ConfigUrlVariable, "http://127.0.0.1:9/v1/config");
    }

    public string Console { get { return Find<TMP_Text>("Console").text; } }

    /// <summary>
    /// The commands the device received, one a line.
    /// </summary>
    public string[] Device
    {
        get
        {
            string path = Path.Combine(Folder, "device.log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }
    }

    /// <summary>
    /// Whether the device's last detect command armed it.
    /// </summary>
    public bool Armed { get { return Array.LastIndexOf(Device, "detect 1") > Array.LastIndexOf(Device, "detect 0"); } }

    public T Find<T>(string name)
    {
        return Player.Find<T>(name);
    }

    public void Until(Func<bool> condition, double seconds = 5)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Frame();
        }
    }

    public void Wait(double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Frame();
        }
    }

    /// <summary>
    /// A ball hit: speed hla vla spin axis side back path face attack loft.
    /// </summary>
    public void Shot(string line)
    {
        File.AppendAllText(Path.Combine(Folder, "shots.txt"), line + "\n");
    }

    public void ConnectDevice()
    {
        Player.Click("Scan");
        Until(() => Find<TMP_Dropdown>("Devices").options.Count > 0);
        Player.Click("Connect");
        Until(() => Console.Contains("Connected bluetooth"));
    }

    public void Dispose()
    {
        Player.Quit();
        // Lets the device stand-in deliver what the quit asked of it before the next test.
        Thread.Sleep(300);
    }

    private void Frame()
    {
        Player.Frame();
        Thread.Sleep(10);
    }
}

/// <summary>
/// A simulator on this machine: takes the program's connection and records each JSON object sent.
/// </summary>
public sealed class Simulator : IDisposable
{
    private readonly TcpListener m_Listener;
    private readonly List<JObject> m_Received = new List<JObject>();
    private TcpClient m_Client;

    public Simulator(int port)
    {
        m_Listener = new TcpListener(IPAddress.Loopback, port);
        m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        m_Listener.Start();
        Task.Run(Serve);
    }

    public JObject[] Received
    {
        get
        {
            lock (m_Received)
            {
                return m_Received.ToArray();
            }
        }
    }

    public JObject[] Commands(string command)
    {
        return Received.Where(m => (string)m["Command"] == command).ToArray();
    }

    public void Send(object message)
    {
        // The program may have connected before this side's accept has finished.
        SpinWait.SpinUntil(() => m_Client != null, 2000);
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        m_Client.GetStream().Write(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        m_Client?.Close();
        m_Listener.Stop();
    }

    private async Task Serve()
    {
        try
        {
            m_Client = await m_Listener.AcceptTcpClientAsync();
            var stream = m_Client.GetStream();
            var buffer = new byte[4096];
            var text = new StringBuilder();
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                string json;
                while ((json = new SocketManager().GetJsonResponse(text)) != string.Empty)
                {
                    lock (m_Received)
                    {
                        m_Received.Add(JObject.Parse(json));
                    }
                }
            }
        }
        catch (Exception e) when (e is ObjectDisposedException || e is IOException || e is SocketException)
        {
            // Closed by Dispose.
        }
    }
}
