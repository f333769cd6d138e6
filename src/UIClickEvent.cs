/*
 * Raises OnClickInOutSide on each left mouse press whose UI raycast does not hit this object.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class UIClickEvent : MonoBehaviour
{
    public System.Action OnClickInOutSide;
    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            var eventData = new PointerEventData(EventSystem.current);
            eventData.position = Input.mousePosition;
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, hits);
            foreach (var item in hits)
            {
                // Only a hit on this exact object counts; hits on its children still raise the
                // event.
                if (item.gameObject == gameObject)
                    return;
            }
            OnClickInOutSide();
        }
    }

}
