/*
 * Sends analytics events to Firebase Analytics. Init stores the device id and, when effective is
 * true, asynchronously checks Firebase dependencies; if they are available, it enables collection
 * and sets user properties. initState leaves "null" once that check reports, and each event method
 * runs only when effective is true and IsInited holds. With effective false, as set here, Init
 * only stores the id, every event method returns without sending, and IsInited is true.
 */
using System;
using Firebase;
using Firebase.Analytics;
using UnityEngine;

public class FirebaseMgr : MonoBehaviour, StatisticsInterface {
    private bool effective = false;
    private Firebase.DependencyStatus dependencyStatus = Firebase.DependencyStatus.UnavailableOther;
    private string udid = string.Empty;

    /// <summary>
    /// Takes the values "null", "success" or "failed". Both results count as initialized.
    /// </summary>
    private string initState = "null";

    // Start is called before the first frame update
    private void Start() { }

    // Update is called once per frame
    private void Update() { }

    public void Init() {
        udid = UDIDMgr.GetUDID();
        if (effective)
            FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task => {
                dependencyStatus = task.Result;
                if (dependencyStatus == Firebase.DependencyStatus.Available) {
                    InitializeFirebase();
                    initState = "success";
                }
                else {
                    Debug.LogError("Could not resolve all Firebase dependencies: " + dependencyStatus);
                    initState = "failed";
                }
            });
    }

    private void InitializeFirebase() {
        Debug.Log("Enabling data collection.");
        FirebaseAnalytics.SetAnalyticsCollectionEnabled(true);

        Debug.Log("Set user properties.");
        // Set the user's sign up method.
        string userName = "Google";
        // The sign-up method property is a fixed string, and the analytics user id is the device
        // id read in Init.
        FirebaseAnalytics.SetUserProperty(FirebaseAnalytics.UserPropertySignUpMethod, userName);
        // Set the user ID.
        FirebaseAnalytics.SetUserId(udid);
        // Sessions shorter than 10 seconds are not counted, and 30 idle minutes end a session.
        FirebaseAnalytics.SetMinimumSessionDuration(new TimeSpan(0, 0, 10));
        FirebaseAnalytics.SetSessionTimeoutDuration(new TimeSpan(0, 30, 0));
    }

    //有用户升级，lvl为最新的
    public void LevelAchieved(int lvl) {
        if (!effective || !IsInited())
            return;

        Debug.Log("Logging a level up event.");
        FirebaseAnalytics.LogEvent(FirebaseAnalytics.EventLevelUp, FirebaseAnalytics.ParameterLevel, lvl);
    }

    //内购商品的购买汇报
    public void Purchase(string productID, string title, float price, int quantity, string orderId) {
        if (!effective || !IsInited())
            return;

        // Only productID, title and price are sent, as content_id, content_type and revenue.
        FirebaseAnalytics.LogEvent("Purchase", new Parameter("content_id", productID), new Parameter("content_type", title), new Parameter("revenue", price));
    }

    //用户使用游戏的记录
    public void Login(int uid) {
        if (!effective || !IsInited())
            return;

        Debug.Log("Firebase: Login " + uid);
        FirebaseAnalytics.LogEvent(FirebaseAnalytics.EventLogin, new Parameter("UID", uid));
    }

    //新手引导
    public void GuideStep(int step) {
        Debug.Log("Firebase: GuideStep " + step + " " + effective);
        if (!effective || !IsInited())
            return;

        Debug.Log("Firebase: GuideStep " + step);
        FirebaseAnalytics.LogEvent("GuideStep", "GuideStep", step);
    }

    //玩家获得厨师
    public void ObtainChef(int cid, int chefCnt) {
        if (!effective || !IsInited())
            return;

        Debug.Log("Firebase: ObtainChef " + cid + "  " + chefCnt);
        FirebaseAnalytics.LogEvent("ObtainChef", new Parameter("ChefID", cid), new Parameter("ChefCnt", chefCnt));
    }

    //添加自定义事件
    public void AddCustomEvent(string eventName, string paramName, int paramVal) {
        if (!effective || !IsInited())
            return;

        FirebaseAnalytics.LogEvent(eventName, paramName, paramVal);
    }

    public bool IsInited() {
        // A failed dependency check still counts as initialized, so event methods then call
        // Firebase anyway.
        return !effective ? true : initState != "null";
    }
}
