/*
 * On start, makes the attached camera render into animCamTex instead of the screen.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Camera))]
public class UIAnimCamFix : MonoBehaviour
{
    public RenderTexture animCamTex;
    
    // Use this for initialization
    void Start()
    {
        Camera camera = GetComponent<Camera>();
        camera.targetTexture = animCamTex;
    }

    void Update()
    {
    }
}
