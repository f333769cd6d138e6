/*
 * On start, puts the localized string for textKey into the object's text when the key is not
 * empty.
 */
using UnityEngine;
using UnityEngine.UI;
using XLua;
[RequireComponent(typeof(Text))]
public class LocalizeText : MonoBehaviour {
    public string textKey = string.Empty;
	void Start () {
	    if (textKey != string.Empty)
        {
            gameObject.SetTextEx(GameEngine.GetText (textKey));
        }
	}

	void Update () {
		
	}
}
