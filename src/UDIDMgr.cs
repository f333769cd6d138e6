using UnityEngine;

public class UDIDMgr
{
    /// <summary>
    /// The device's unique identifier, used as the analytics user id.
    /// </summary>
    public static string GetUDID()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }
}
