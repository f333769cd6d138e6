// Stand-in for the Unity channel store sign-in (UnityEngine.Store): logs in a local user on a later frame.
using System;

namespace UnityEngine.Store
{
    public class UserInfo
    {
        public string userId { get; internal set; }
        public string userLoginToken { get; internal set; }
        public string channel { get; internal set; }
    }

    public interface ILoginListener
    {
        void OnInitialized();
        void OnInitializeFailed(string message);
        void OnLogin(UserInfo userInfo);
        void OnLoginFailed(string message);
    }

    public static class StoreService
    {
        public static void Login(ILoginListener listener)
        {
            var user = new UserInfo { userId = SystemInfo.deviceUniqueIdentifier, userLoginToken = Guid.NewGuid().ToString("N"), channel = "XIAOMI" };
            SdkCallbacks.Later(() => listener.OnLogin(user));
        }
    }
}
