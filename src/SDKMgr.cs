/*
 * Component exposed to Lua that picks one in-app purchase backend in Awake: IAPBazaar when
 * HotUpdateConfig.isCafeVersion() is true, IAPUnity otherwise. It adds that backend to the same
 * GameObject and forwards every IAPInterface call to it.
 */
using UnityEngine;

using XLua;
using UnityEngine.UI;
using HotUpdate;
using UnityEngine.Purchasing;
using UnityEngine.Store;

[LuaCallCSharp]
public class SDKMgr : MonoBehaviour, IAPInterface
{
    private IAPInterface m_iapControl = null;
    void Awake()
    {
        if(m_iapControl != null)
        {
            return;
        }

        if(HotUpdateConfig.isCafeVersion())
        {
            m_iapControl = gameObject.AddComponent<IAPBazaar>();
        }
        else
        {
            m_iapControl = gameObject.AddComponent<IAPUnity>();
        }
    }

    public void InitData(LuaTable gameIap, LuaTable aproductCfg)
    {
        // Forwarding relies on Awake having run; before that m_iapControl is null.
        m_iapControl.InitData(gameIap, aproductCfg);
    }

    public void GetProductInfo(string key, LuaTable info)
    {
        m_iapControl.GetProductInfo(key, info);
    }

    public void Buy(string key)
    {
        m_iapControl.Buy(key);
    }

    public void ConfirmPendingPurchase(string key)
    {
        m_iapControl.ConfirmPendingPurchase(key);
    }
}
