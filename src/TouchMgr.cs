using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Turns the mouse into the game's touch events for Lua. _scale is the camera zoom.
/// </summary>
public class TouchMgr : MonoBehaviour
{
    public static float _scale = 1.0f;

    private static bool s_pressed = false;
    private static Vector3 s_lastPos = Vector3.zero;

    public static void InitAll()
    {
        s_pressed = false;
        s_lastPos = Vector3.zero;
        _scale = 1.0f;
    }

    void Update()
    {
        Vector3 pos = Input.mousePosition;
        if (Input.GetMouseButtonDown(0))
        {
            s_pressed = true;
            GameEngine.HandleTouchPress(pos.x, pos.y, pos.z, GetHited(pos));
        }
        else if (s_pressed && Input.GetMouseButton(0))
        {
            // A held touch that moved reports a move, one that stayed reports a hold.
            if (pos != s_lastPos)
                GameEngine.HandleTouchMove(pos.x, pos.y, pos.z, GetHited(pos));
            else
                GameEngine.HandleTouchHold(pos.x, pos.y, pos.z, GetHited(pos));
        }
        else if (s_pressed)
        {
            s_pressed = false;
            GameEngine.HandleTouchRelease(pos.x, pos.y, pos.z, GetHited(pos));
        }
        s_lastPos = pos;
    }

    // The first UI object under the point, or null.
    private GameObject GetHited(Vector3 pos)
    {
        if (EventSystem.current == null)
            return null;

        var eventData = new PointerEventData(EventSystem.current);
        eventData.position = pos;
        var hits = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, hits);
        return hits.Count > 0 ? hits[0].gameObject : null;
    }
}
