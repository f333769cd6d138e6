using UnityEngine;
using UnityEngine.UI;

public static class TextExtension
{
    /// <summary>
    /// Sets the object's text through its PersianText when it has one, else on its Text.
    /// </summary>
    public static void SetTextEx(this GameObject go, string text)
    {
        var persianText = go.GetComponent<PersianText>();
        if (persianText != null)
        {
            persianText.SetPersianText(text);
            return;
        }
        var textComp = go.GetComponent<Text>();
        if (textComp != null)
        {
            textComp.text = text;
        }
    }
}
