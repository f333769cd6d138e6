/*
 * Binds a UI object to a Lua table held in a global named luaTableName and forwards UI events to
 * functions on that table. Awake stores the root object and every MenuItemExport child, inactive
 * ones included, in the table, and subscribes to drag events. Start subscribes to outside clicks
 * from UIClickEvent. Every CallFunc overload passes the table as the first argument, method style,
 * and logs a warning when the function is missing.
 */
using System.Collections.Generic;
using UnityEngine;
using XLua;

//菜单的基类
public class MenuBase : MonoBehaviour
{
    /// <summary>
    /// Resolved lazily by GetLuaMenuTable. CallFunc reads this field directly, so it relies on
    /// Awake having resolved it.
    /// </summary>
    private LuaTable luaTable;                                      //保存lua界面对象
    private Dictionary<string, bool> exportNameMap = new Dictionary<string, bool>();    //进行导出的名字
    public string luaTableName = string.Empty;                    //对应的lua界面名称

	void Awake ()
	{
	    GetLuaMenuTable().Set("root", gameObject);
	    var exportItemList = gameObject.GetComponentsInChildren<MenuItemExport>(true);
	    foreach (var exportItem in exportItemList)
	    {
	        exportItem.SetMenu(this);
            Export(exportItem.exportName, exportItem.gameObject);
	    }

        var dragableList = gameObject.GetComponentsInChildren<DragableObject>(true);
        foreach (var dragableItem in dragableList)
        {
            dragableItem.OnEventHappen += OnDragEventHappen;
        }

        // Resets scale to 1 and places the menu at its parent's anchor.
        var rectTransform = GetComponent<RectTransform>();
        rectTransform.localScale = Vector3.one;
        rectTransform.anchoredPosition = Vector2.zero;
	}

    void Start()
    {
        var clickEvent = GetComponent<UIClickEvent>();
        if (clickEvent != null)
        {
            clickEvent.OnClickInOutSide += OnClickInOutSide;
        }
    }

    void OnClickInOutSide()
    {
        // After the table, Lua receives an empty string as its only argument.
        CallFunc("OnClickInOutSide", string.Empty);
    }

    private void OnDragEventHappen(GameObject obj, string eventName, string param)
    {
        CallFunc("OnDragEventHappen", obj, eventName, param);
    }

    //获取lua界面对象
    public LuaTable GetLuaMenuTable()
    {
        // Only a found table is cached; while the global is missing, each call looks it up again
        // and logs an error.
        if (luaTable == null)
        {
            var luaenv = GameEngine.GetLuaEnv();
            LuaTable _G = luaenv.Global;

            luaTable = _G.Get<LuaTable>(luaTableName);
            if (luaTable == null)
            {
                Debug.LogError("找不到lua界面 " + luaTableName + ",此界面应该是一个全局变量");
            }
        }
        return luaTable;
    }

    //动画的关键帧事件
    public void OnAniminKeyEvent(string parm)//parm以逗号风格
    {
        // "PlaySound,click" calls PlaySound with "click". Without a comma the parameter is empty,
        // and parts after the second are ignored.
        var parmList = parm.Split(',');
        var funcName = parmList[0];
        var funcParam = string.Empty;
        if (parmList.Length >= 2) funcParam = parmList[1];

        CallFunc(funcName, funcParam);
    }
    public void Export(string exportName, GameObject node)
    {
        // Empty names are skipped; a repeated name logs an error and the first node stays bound.
        if (exportName == string.Empty) return;
        if(exportNameMap.ContainsKey(exportName)) {
            Debug.LogError("当前界面" + luaTableName + "已经包含了导出名:" + exportName);
            return;
        }

        exportNameMap.Add(exportName, true);
        GetLuaMenuTable().Set(exportName, node);   
    }
    public void CallFunc<T1>(string luaFuncName, T1 param)
    {
        LuaFunction luaFunc = luaTable.Get<string, LuaFunction>(luaFuncName);
        if (luaFunc != null)
        {
            luaFunc.Action(luaTable, param);
        }
        else
        {
            Debug.LogWarning("界面" + luaTableName + " 找不到函数" + luaFuncName);
        }
    }

    public void CallFunc<T1, T2>(string luaFuncName, T1 param1, T2 param2)
    {
        LuaFunction luaFunc = luaTable.Get<string, LuaFunction>(luaFuncName);
        if (luaFunc != null)
        {
            luaFunc.Action(luaTable, param1, param2);
        }
        else
        {
            Debug.LogWarning("界面" + luaTableName + " 找不到函数" + luaFuncName);
        }
    }

    public void CallFunc<T1, T2, T3>(string luaFuncName, T1 param1, T2 param2, T3 param3)
    {
        LuaFunction luaFunc = luaTable.Get<string, LuaFunction>(luaFuncName);
        if (luaFunc != null)
        {
            luaFunc.Action(luaTable, param1, param2, param3);
        }
        else
        {
            Debug.LogWarning("界面" + luaTableName + " 找不到函数" + luaFuncName);
        }
    }
}
