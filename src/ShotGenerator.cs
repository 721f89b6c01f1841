/*
 * Splits total spin into back and side spin by the axis angle.
 */
using UnityEngine;

public class ShotGenerator : MonoBehaviour
{
    [SerializeField]
    private GSProManager _manager;

    public void ConvertSpinData(float spinRate, float spinAxis, out float backSpin, out float sideSpin)
    {
        // Axis in degrees; 3000 at 10° gives about 2954 back and 521 side.
        backSpin = spinRate * Mathf.Cos(spinAxis * Mathf.PI / 180.0f);
        sideSpin = spinRate * Mathf.Sin(spinAxis * Mathf.PI / 180.0f);
    }
}
