/*
 * Splits a spin rate by its axis in degrees: the cosine gives backspin and the sine gives
 * sidespin.
 */
using UnityEngine;

public class AwsomeGolfTester : MonoBehaviour
{
    [SerializeField] private AwsomeGolfManager _manager;

    public void ConvertSpinData(float spinRate, float spinAxis, out float backSpin, out float sideSpin)
    {
        backSpin = spinRate * Mathf.Cos(spinAxis * Mathf.PI / 180f);
        sideSpin = spinRate * Mathf.Sin(spinAxis * Mathf.PI / 180f);
    }
}
