using UnityEngine;

/// <summary>
/// Plays the ready sound through its AudioSource.
/// </summary>
public class AudioPlayer : MonoBehaviour
{
    [SerializeField] private AudioSource audioSource;

    public void Play()
    {
        audioSource.Play();
    }
}
