using System.Collections.Generic;
using UnityEngine;
using XLua;

[LuaCallCSharp()]
public class StatisticsMgr : MonoBehaviour, StatisticsInterface
{
    private List<StatisticsInterface> m_lstDataControls = new List<StatisticsInterface>();
    private void Awake()
    {
        if(m_lstDataControls.Count > 0)
        {
            return;
        }

        StatisticsInterface afMgr = gameObject.AddComponent<AppsFlyerMgr>();
        m_lstDataControls.Add(afMgr);

        Init();
    }

	/// <summary>
	/// 初始化
	/// </summary>
    public void Init()
    {
        foreach(var val in m_lstDataControls)
        {
            val.Init();
        }
	}

    public void LevelAchieved(int lvl)
    {
        foreach (var val in m_lstDataControls)
        {
            val.LevelAchieved(lvl);
        }
    }

    public void Purchase(string productID, string title, float price, int quantity, string orderId)
    {
        foreach (var val in m_lstDataControls)
        {
            val.Purchase(productID, title, price, quantity, orderId);
        }
    }

    public void Login(int uid)
    {
        foreach (var val in m_lstDataControls)
        {
            val.Login(uid);
        }
    }

    public void GuideStep(int step)
    {
#if UNITY_EDITOR
        Debug.Log("guide ==" + step);
#endif
        foreach (var val in m_lstDataControls)
        {
            val.GuideStep(step);
        }

    }


    public void ObtainChef(int cid,int chefCnt)
    {
        foreach (var val in m_lstDataControls)
        {
            val.ObtainChef(cid, chefCnt);
        }

    }

    public void AddCustomEvent(string eventName, string paramName, int paramVal)
    {
        foreach (var val in m_lstDataControls)
        {
            val.AddCustomEvent(eventName, paramName, paramVal);
        }
    }

	public bool IsInited()
	{
		foreach (var val in m_lstDataControls)
		{
			if(!val.IsInited()) return false;
		}

		return true;
	}
}
