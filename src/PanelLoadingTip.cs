/*
 * Shows a loading indicator and hides the listed objects while loading, then reverses both.
 * isLoading turns repeated calls into no-ops, so calls do not nest: a second BeginLoading is
 * ignored and the first EndLoading ends loading.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using XLua;

//加载面板
[LuaCallCSharp]
public class PanelLoadingTip : MonoBehaviour
{
    public GameObject tipPrefeb;                //提示加载的预制物件
    public List<GameObject> hideObjectList;     //加载时需要隐藏的其他物件
    public string loadingText = "Loading ...";  //加载时显示的文字
    private GameObject loadingObj;              //加载时显示的对象
    private bool isLoading = false;             //是否正在加载
    
    //开始加载
    public void BeginLoading()
    {
        if (isLoading) return;
        isLoading = true;

        if (loadingObj == null && tipPrefeb)
        {
            // Created once under this object, keeping its local layout, on the first BeginLoading
            // that has a tip prefab.
            loadingObj = GameObject.Instantiate(tipPrefeb);
            loadingObj.transform.SetParent(transform, false);
            loadingObj.SetActive(true);
            if (loadingText != null)
            {
                SetText(loadingText);
            }
        }
        if (loadingObj != null) loadingObj.SetActive(true); //显示加载界面
        if (hideObjectList != null){
            foreach (var hideObject in hideObjectList)
            {
                hideObject.SetActive(false);    //隐藏其他界面
            }
        }
    }

    //结束加载
    public void EndLoading()
    {
        if (!isLoading) return;
        isLoading = false;

        if (loadingObj != null) loadingObj.SetActive(false);  //关闭加载界面
        if (hideObjectList != null) {
            foreach (var hideObject in hideObjectList)
            {
                // Every listed object is reactivated, whatever its state was before loading.
                hideObject.SetActive(true); //显示其他界面
            }
        }
    }

    //设置文本
    public void SetText(string str)
    {
        if (loadingObj == null || str == null) return;

        // The text goes to a direct child of the tip named Text. Calls made before the tip exists
        // do nothing.
        Transform textObject = loadingObj.transform.Find("Text");
        if (textObject)
        {
            Text text = textObject.GetComponent<Text>();
            if (text != null)
            {
                text.gameObject.SetTextEx(str);
            }
        }
    }
}
