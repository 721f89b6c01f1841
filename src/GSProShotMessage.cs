/*
 * Sends one shot's ball data to the simulator and resends it until a code 200 reply arrives. The
 * constructor registers the object as a connector handler and builds a ball-only ShotData. Send
 * posts it when the connector is connected and starts WaitForResponse. A code 200 reply
 * unregisters the handler and cancels the token, which ends the wait. Otherwise, after three 150
 * ms delays, it logs and calls Send again.
 */
using System;
using System.Threading.Tasks;
using GSPro;
using Velsalio.Services;
using UnityEngine;

public class GSProShotMessage : IGSProMessageHandler
{
    private ShotData m_ShotData;
    private GSProConnector m_GSProConnector;
    private System.Threading.CancellationTokenSource m_CancellationToken = new System.Threading.CancellationTokenSource();

    public GSProShotMessage(GSProConnector connector, BalllData ballData , int shotNumber)
    {
        m_GSProConnector = connector;
        m_GSProConnector.AddHandler(this);


         m_ShotData = new ShotData
        {
            DeviceID = connector.k_DeviceID,
            Units = connector.k_Units,
            APIversion = connector.k_APIversion
        };

        m_ShotData.ShotNumber = shotNumber;
        m_ShotData.BallData = ballData;
  

        m_ShotData.ShotDataOptions = new ShotDataOptions();
        m_ShotData.ShotDataOptions.ContainsBallData = true;
        m_ShotData.ShotDataOptions.ContainsClubData = false;
        m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
        m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
        m_ShotData.ShotDataOptions.IsHeartBeat = false;
    }

    public void OnPlayerInfoMessage(Player player) {}

    public void OnReadySignal(){}

    public void OnResponseMessage(int code, string message)
    {
        // Any code 200 reply counts as the acknowledgement, whatever message it answers.
        if (code == 200)
        {
            m_GSProConnector.RemoveHandler(this);
            m_CancellationToken.Cancel();
        }
    }

    public void OnRoundEndedSignal(){}

    public void OnTCPConnectionStateChanged(bool isConnected){}

    public void Send()
    {
   
        if (m_GSProConnector!= null && m_GSProConnector.IsConnected)
        {

            m_GSProConnector.SendMessage(m_ShotData);
        }
        WaitForResponse(m_CancellationToken.Token);
    }

    /// <summary>
    /// Cancellation ends the wait by throwing inside the returned task, so no retry follows.
    /// Without a 200 reply the send repeats about every 450 ms.
    /// </summary>
    private async Task WaitForResponse(System.Threading.CancellationToken cancellationToken)
    {
        for (int i = 0; i < 3; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(150);
        }
        // An ack during the last delay ends the loop here too.
        cancellationToken.ThrowIfCancellationRequested();
        Debug.Log("[##] Couldn't get a ack message from GSPro. Retry send shot message!");
        Send();
    }
}
