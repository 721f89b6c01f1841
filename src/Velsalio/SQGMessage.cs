/*
 * Plain data objects for messages to the simulator. Each subclass constructor fixes its Command so
 * the receiver can tell the messages apart, and the public field names become the JSON keys. A
 * shot message nests one BallData and one ClubData object.
 */
using System;

namespace Velsalio
{
    /// <summary>
    /// Messages sent to the AwsomeGolf simulator. Each carries its Command, so the simulator can
    /// tell them apart; field names are the JSON keys.
    /// </summary>
    [Serializable]
    public class SQGMessage
    {
        public string Command;
    }

    [Serializable]
    public class SQGShotData : SQGMessage
    {
        public BallData BallData;
        public ClubData ClubData;

        public SQGShotData(BallData ballData, ClubData clubData)
        {
            Command = "SendShot";
            BallData = ballData;
            ClubData = clubData;
        }
    }

    [Serializable]
    public class BallData
    {
        public float Speed;
        public float VLA;
        public float HLA;
        public float TotalSpin;
        public float SpinAxis;
        public float BackSpin;
        public float SideSpin;

        public BallData(float speed, float vla, float hla, float totalSpin, float spinAxis, float backSpin, float sideSpin)
        {
            Speed = speed;
            VLA = vla;
            HLA = hla;
            TotalSpin = totalSpin;
            SpinAxis = spinAxis;
            BackSpin = backSpin;
            SideSpin = sideSpin;
        }
    }

    [Serializable]
    public class ClubData
    {
        public float FaceAngle;
        public float AttackAngle;
        public float Path;
        public float DynamicLoft;

        public ClubData(float faceAngle, float attackAngle, float path, float dynamicLoft)
        {
            FaceAngle = faceAngle;
            AttackAngle = attackAngle;
            Path = path;
            DynamicLoft = dynamicLoft;
        }
    }

    [Serializable]
    public class SQGAck : SQGMessage
    {
        public string Received;
        public string Status;

        public SQGAck(string received, string status)
        {
            // Uses the same keys, Received and Status, that AwsomeGolfConnector reads from an
            // incoming Ack.
            Command = "Ack";
            Received = received;
            Status = status;
        }
    }

    [Serializable]
    public class SQGDeviceStatus : SQGMessage
    {
        public string Connected;
        public string Status;

        public SQGDeviceStatus(string connected, string status)
        {
            // Connected is a string, not a bool, so it is written as whatever text the caller
            // passes.
            Command = "DeviceStatus";
            Connected = connected;
            Status = status;
        }
    }

    [Serializable]
    public class SQGDeviceInfo : SQGMessage
    {
        public string DeviceType;
        public string DeviceId;

        public SQGDeviceInfo(string deviceType, string deviceId)
        {
            Command = "DeviceInfo";
            DeviceType = deviceType;
            DeviceId = deviceId;
        }
    }
}
