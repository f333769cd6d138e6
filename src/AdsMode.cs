/// <summary>
/// Rewarded video events as AdsGoogle reports them to Lua.
/// </summary>
public enum AdsMode
{
    ADSREADY,
    ADSSHOW,
    ADSVIDEOSTART,
    ADSHIDE,
    ADSREWARD,
    ADSLEAVE,
}
