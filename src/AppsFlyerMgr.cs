/*
 * Forwards the game's analytics calls to the AppsFlyer SDK as named events, each carrying a map of
 * string values. Init must be called first. It sets up the SDK with the app's identifier, sets the
 * device id as the customer user id, and starts the SDK. Only then does it mark the manager ready,
 * and every event method returns without sending until that flag is set. Single-value events share
 * SendEvent, while Purchase and ObtainChef build their own maps.
 */
using System.Collections.Generic;
using System.Globalization;
using AppsFlyerSDK;
using UnityEngine;

/// <summary>
/// Sends analytics events to AppsFlyer. Events before Init are dropped.
/// </summary>
public class AppsFlyerMgr : MonoBehaviour, StatisticsInterface
{
    private bool m_inited = false;

    public void Init()
    {
        AppsFlyer.initSDK("YOUR_APPSFLYER_DEV_KEY", Application.identifier);
        // The device id is the customer user id, as with the other trackers.
        AppsFlyer.setCustomerUserId(UDIDMgr.GetUDID());
        AppsFlyer.startSDK();
        m_inited = true;
    }

    public bool IsInited()
    {
        return m_inited;
    }

    public void LevelAchieved(int lvl)
    {
        SendEvent("af_level_achieved", "af_level", lvl.ToString());
    }

    public void Purchase(string productID, string title, float price, int quantity, string orderId)
    {
        if (!m_inited)
            return;

        var values = new Dictionary<string, string>();
        values.Add("af_content_id", productID);
        values.Add("af_content_type", title);
        // The invariant culture keeps a dot as the decimal separator, so a price of 4.99 is sent
        // as "4.99" even on a device whose locale writes "4,99".
        values.Add("af_revenue", price.ToString(CultureInfo.InvariantCulture));
        values.Add("af_quantity", quantity.ToString());
        values.Add("af_order_id", orderId);
        AppsFlyer.sendEvent("af_purchase", values);
    }

    public void Login(int uid)
    {
        SendEvent("af_login", "UID", uid.ToString());
    }

    public void GuideStep(int step)
    {
        SendEvent("GuideStep", "GuideStep", step.ToString());
    }

    public void ObtainChef(int cid, int chefCnt)
    {
        if (!m_inited)
            return;

        var values = new Dictionary<string, string>();
        values.Add("ChefID", cid.ToString());
        values.Add("ChefCnt", chefCnt.ToString());
        AppsFlyer.sendEvent("ObtainChef", values);
    }

    public void AddCustomEvent(string eventName, string paramName, int paramVal)
    {
        // Custom events carry a single int, sent as its decimal text under whatever parameter name
        // the caller gives.
        SendEvent(eventName, paramName, paramVal.ToString());
    }

    private void SendEvent(string eventName, string paramName, string paramVal)
    {
        if (!m_inited)
            return;

        var values = new Dictionary<string, string>();
        values.Add(paramName, paramVal);
        AppsFlyer.sendEvent(eventName, values);
    }
}
