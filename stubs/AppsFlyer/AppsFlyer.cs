// Stand-in for the AppsFlyer SDK (AppsFlyerSDK): start-up, the customer user id and in-app events are logged; events before startSDK are dropped.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AppsFlyerSDK
{
    public static class AppsFlyer
    {
        private static bool s_started;

        public static void initSDK(string devKey, string appID) { Debug.Log("AppsFlyer: init " + devKey + " " + appID); }

        public static void setCustomerUserId(string id) { Debug.Log("AppsFlyer: customer user id " + id); }

        public static void startSDK()
        {
            s_started = true;
            Debug.Log("AppsFlyer: started");
        }

        public static void sendEvent(string eventName, Dictionary<string, string> eventValues)
        {
            if (!s_started)
            {
                Debug.LogWarning("AppsFlyer: not started, event dropped: " + eventName);
                return;
            }
            Debug.Log("AppsFlyer: event " + eventName + " {" + string.Join(", ", eventValues.Select(p => p.Key + "=" + p.Value)) + "}");
        }
    }
}
