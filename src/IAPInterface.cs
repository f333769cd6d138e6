using XLua;

/// <summary>
/// A purchasing backend as SDKMgr drives it from Lua.
/// </summary>
public interface IAPInterface
{
    void InitData(LuaTable gameIap, LuaTable aproductCfg);

    void GetProductInfo(string key, LuaTable info);

    void Buy(string key);

    void ConfirmPendingPurchase(string key);
}
