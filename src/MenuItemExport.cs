/*
 * Per-control settings read in Start: a localization key for a Text, and Lua callback names for a
 * Button, Toggle or Slider on the same object. Each callback is routed through the owning
 * MenuBase, which MenuBase.Awake sets via SetMenu.
 */
using UnityEngine;
using XLua;

//菜单内的组件
[LuaCallCSharp]
public class MenuItemExport : MonoBehaviour {
    private MenuBase menu;      //所属菜单
    
    public string exportName = string.Empty;        //导出lua的名字
    public string textKey = string.Empty;           //用于本地化的文字key

    public string clickCallback = string.Empty;     //点击回调
    public string toggleCallback = string.Empty;    //复选框回调
    public string sliderCallback = string.Empty;    //滑动条回调

    public MenuItemExport() { }

    public void SetMenu(MenuBase m)
    {
        menu = m;
    }

	// Use this for initialization
	void Start () {
	    if (textKey != string.Empty)
	    {
            var text = GetComponent<UnityEngine.UI.Text>();
	        if (text == null)
	        {
                Debug.LogWarning("在一个不包含文本组件的对象上设置了文本Key " + exportName + "," + textKey);
	        }
	        else gameObject.SetTextEx(GameEngine.GetText(textKey));
	    }

        //设置点击回调
	    if (clickCallback != string.Empty)
	    {
            var buttonitem = GetComponent<UnityEngine.UI.Button>();
	        if (buttonitem == null)
	        {
                Debug.LogWarning("在一个不包含button组件的对象上设置了点击回调 " + exportName + "," + clickCallback);
	        }
	        else
	        {
	            // Replaces any listeners added from script with this one.
	            buttonitem.onClick.RemoveAllListeners();
                buttonitem.onClick.AddListener(() =>
                {
                    // The callback string is split at click time as "Func,Param"; without a comma
                    // Lua gets an empty parameter.
                    var clickEvent = this.clickCallback.Split(',');
                    var param = string.Empty;
                    if (clickEvent.Length >= 2) param = clickEvent[1];

                    menu.CallFunc(clickEvent[0], param);
                });
	        }
	    }

        //设置toggle控件回调
	    if (toggleCallback != string.Empty)
	    {
            var toggle = GetComponent<UnityEngine.UI.Toggle>();
	        if (toggle == null)
	        {
                Debug.LogWarning("在一个不包含toggle组件的对象上设置了toggle回调" + exportName + ", " + toggleCallback);
	        }
	        else
	        {
	            toggle.onValueChanged.RemoveAllListeners();
	            toggle.onValueChanged.AddListener((value) =>
	            {
	                var callback = toggleCallback.Split(',');
	                var funcName = callback[0];
	                var funcParam = string.Empty;
	                if (callback.Length >= 2) funcParam = callback[1];

	                // Lua receives the parameter text followed by the new toggle state.
	                menu.CallFunc(funcName, funcParam, value);
	            });
	        }
	    }

        //滑动条控件回调
	    if (sliderCallback != string.Empty)
	    {
            var slider = GetComponent<UnityEngine.UI.Slider>();
	        if (slider == null)
	        {
                Debug.LogWarning("在一个不包含Slider组件的对象上设置了slider回调" + exportName + ", " + sliderCallback);
	        }
	        else
	        {
	            slider.onValueChanged.AddListener((value) =>
	            {
	                // Here the whole string is the function name and the value is passed as text;
	                // the listener is added without clearing existing ones.
	                menu.CallFunc(sliderCallback, "" + value);
	            });
	        }
	    }
	}

    public void ForSendLuaMsg(string msg)
    {
        // msg is the Lua function name and the dropdown's selected index is passed as text.
        // Nothing happens when there is no Dropdown.
        var dem = GetComponent<UnityEngine.UI.Dropdown>();
        if(dem != null)
            menu.CallFunc(msg, "" + dem.value);
    }
}
