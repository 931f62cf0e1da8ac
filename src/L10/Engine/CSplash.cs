/*
 * Swaps startup objects on Start: it hides every object in deactiveWhenDone and then shows every
 * object in activeWhenDone. The gameLaunched flag makes any later call do nothing.
 */
using UnityEngine;

namespace L10.Engine
{
public class CSplash : MonoBehaviour
{

    public GameObject[] activeWhenDone;

    public GameObject[] deactiveWhenDone;

    public string movieTexutreName;
    public Camera cam;
    /// <summary>
    /// Launcher puts this prefix in front of the streaming-assets path when it requests the game
    /// launcher bundle.
    /// </summary>
    public static string WWW_PREFIX = "";

    private bool gameLaunched = false;

    public float maxTime = 5F;

    void Start()
    {
        LaunchGame();
    }
    void LaunchGame()
    {
        if (!gameLaunched)
        {
            gameLaunched = true;

            foreach (GameObject go in deactiveWhenDone)
            {
                go.SetActive(false);
            }

            foreach (GameObject go in activeWhenDone)
            {
                go.SetActive(true);
            }
        }
    }
}
}
