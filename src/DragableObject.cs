using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Reports its drag events to the menu that owns it, with the parameter set on the object.
/// </summary>
public class DragableObject : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public delegate void DragEvent(GameObject obj, string eventName, string param);
    public event DragEvent OnEventHappen;

    public string param = string.Empty;

    public void OnBeginDrag(PointerEventData eventData)
    {
        Notice("OnBeginDrag");
    }

    public void OnDrag(PointerEventData eventData)
    {
        Notice("OnDrag");
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        Notice("OnEndDrag");
    }

    private void Notice(string eventName)
    {
        if (OnEventHappen != null)
        {
            OnEventHappen(gameObject, eventName, param);
        }
    }
}
