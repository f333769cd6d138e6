/*
 * On start, unloads unreferenced assets and then loads the scene named default in single mode.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

    public class LoadDefaultScene : MonoBehaviour
    {
        // Use this for initialization
        void Start()
        {
            Resources.UnloadUnusedAssets();
            SceneManager.LoadScene("default");
        }
    }
