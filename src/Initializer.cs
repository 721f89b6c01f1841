/*
 * Loads the "GSPro" scene as soon as this object wakes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;


public class Initializer : MonoBehaviour
{
    private void Awake()
    {
        SceneManager.LoadScene("GSPro");
    }
}
