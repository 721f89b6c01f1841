/*
 * Serializable classes that define the JSON exchanged by GSProConnector: ShotData is serialized
 * and sent, and each received message is parsed into ResponseData. With Newtonsoft.Json the public
 * field names become the JSON keys, so renaming a field changes the wire format.
 */
using System;
using UnityEngine;

namespace GSPro
{
    [Serializable]
    public class ShotData
    {
        public string DeviceID;
        public string Units;
        public float BallSpeed;
        public float SpinAxis;
        public float TotalSpin;
        public float BackSpin;
        public float SideSpin;
        public float HLA;
        public float VLA;
        public int ShotNumber;
        /// <summary>
        /// The club fields are strings while the ball values are floats, so they serialize as JSON
        /// strings rather than numbers.
        /// </summary>
        public string ClubSpeed;
        public string ClubAngleFace;
        public string ClubAngleClose;
        public string ClubAngleTotal;
        public string ClubHorzFaceImpact;
        public string ClubVertFaceImpact;
        public string ClubOffPath;
        public string ClubDirectionImpact;
        public string ClubDynamicLoft;
        public string APIversion;
        /// <summary>
        /// The JSON shows only the field name BallData, not the type name BalllData.
        /// </summary>
        public BalllData BallData;
        public ClubData ClubData;
        public ShotDataOptions ShotDataOptions;
    }

    [Serializable]
    public class BalllData
    {
        public float Speed;
        public float VLA;
        public float HLA;
        public float TotalSpin;
        public float SpinAxis;
        public float BackSpin;
        public float SideSpin;
    }

    [Serializable]
    public class ClubData
    {
        public float Path;
        public float FaceToTarget;
        public float AngleOfAttack;
        public float Loft;
    }

    [Serializable]
    public class ShotDataOptions
    {
        public bool ContainsBallData;
        public bool ContainsClubData;
        public bool LaunchMonitorIsReady;
        public bool LaunchMonitorBallDetected;
        public bool IsHeartBeat;
    }

    [Serializable]
    public class Player
    {
        public string Handed;
        public string Club;
        public float DistanceToTarget;
        public string Surface;
    }

    [Serializable]
    public class ResponseData
    {
        // 200 : ShotData 200으로 처리됨
        // 201 : SendPlayerInfo
        // 202 : SendSimulatorState
        // 203 : SendRoundEnded
        public int Code;
        public string Message;
        /// <summary>
        /// The connector reads this only for code 201; if it is missing, the field is null and that
        /// message is dropped.
        /// </summary>
        public Player Player;        
    }
}
