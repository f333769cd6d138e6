// Stand-in for the SDKs' native side calling back into the game: queued calls run on a later engine frame (shared by the SDK stand-ins).
using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class SdkCallbacks : MonoBehaviour
{
    private static SdkCallbacks s_runner;
    private readonly List<(int frame, Action call)> m_calls = new List<(int, Action)>();

    /// <summary>Runs call in the engine frame that comes frames after the current one; Engine.ClearScene drops what is queued.</summary>
    public static void Later(Action call, int frames = 1)
    {
        if (!s_runner) s_runner = new GameObject("SdkCallbacks").AddComponent<SdkCallbacks>();
        s_runner.m_calls.Add((Time.frameCount + frames, call));
    }

    private void Update()
    {
        var due = m_calls.FindAll(c => c.frame <= Time.frameCount);
        m_calls.RemoveAll(c => c.frame <= Time.frameCount);
        foreach (var c in due)
        {
            try { c.call(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
