/*
 * Statistics backend that reports game events to TalkingDataGA as named events with dictionary
 * parameters. Every call is gated on the effective flag. Init starts the SDK and binds an account
 * to the device UDID, and LevelAchieved only reports once that account exists.
 */
using System.Collections.Generic;
using UnityEngine;

public class TalkingDataMgr : MonoBehaviour, StatisticsInterface
{
    bool effective = false; //程序统计功能开启总开关

    private TDGAAccount account; //别名可自己设定
	private bool inited = false;

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    private void SetAccount()
    {
    }
    /// <summary>
    /// 初始化 在游戏启动时。
    /// </summary>
    public void Init()
    {
        if (effective)
        {
            Debug.Log("Unity SDK  init begin ");
            TalkingDataGA.OnStart("YOUR_TALKINGDATA_APP_ID", "TalkingData"); //"TalkingData"渠道参数需要在渠道管理界面查看
            Debug.Log("Unity SDK  init completed ");
            //自定义个性化账号设置,可通过设备ID设置
			account = TDGAAccount.SetAccount(UDIDMgr.GetUDID());
			inited = true;
        }
    }

	public bool IsInited()
	{
		// Returns true whenever statistics are switched off, so a disabled backend never reports
		// as pending.
		return !effective || inited;
	}

	/// <summary>
	/// Login records nothing for this backend.
	/// </summary>
	public void Login(int uid)
    {
    }

    public void LevelAchieved(int lvl)
    {
        // account is only set by Init, so without a prior Init the level is dropped silently.
        if (effective && account != null)
        {
            Debug.Log("Logging a level up event.");
            account.SetLevel(lvl);
        }
    }

    public void Purchase(string productID, string title, float price, int quantity, string orderId)
    {
        if (effective)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("productID", productID);
            // The title argument is sent under the key productKey.
            dic.Add("productKey", title);
            dic.Add("price", price);
            dic.Add("quantity", quantity);
            dic.Add("orderId", orderId);
            TalkingDataGA.OnEvent("OnPurchase", dic); // 包括充值和交易
        }
    }

    public void GuideStep(int step)
    {
        if (effective)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("guide", step);
            TalkingDataGA.OnEvent("GuideStep", dic);
        }
    }

    public void ObtainChef(int cid,int chefCnt)
    {
        if (effective)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("chefcid", cid);
            dic.Add("OwnedCnt", chefCnt);
            TalkingDataGA.OnEvent("ObtainChef", dic);
        }
    }

    public void AddCustomEvent(string eventName,string paramName,int paramVal)
    {
        if (effective)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            // Each event carries one parameter, and paramName becomes its dictionary key.
            dic.Add(paramName, paramVal);
            TalkingDataGA.OnEvent(eventName, dic);
        }
    }
}
