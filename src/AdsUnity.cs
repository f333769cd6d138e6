/*
 * Drives a Unity Ads rewarded placement and reports outcomes as integer codes to the menu's
 * UnityAdsResult function. Start initializes the SDK when the platform supports it, and
 * RequestAdsState polls readiness every two seconds, reporting 3 once the placement is ready.
 * ShowVideoAds raises adsBlock while the ad plays. HandleShowResult lowers it and reports 1 for
 * finished, 2 for skipped or -1 for failed, and -2 is sent when nothing was ready.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Advertisements;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class AdsUnity : MonoBehaviour
{

    string gameId = "YOUR_UNITY_ADS_GAME_ID";

    public string placementId = "rewardedVideo";

    private MenuBase menu;

    public GameObject adsBlock;

    // Use this for initialization
    void Start()
    {
        StartCoroutine(InitAdsUnity());
    }

    IEnumerator InitAdsUnity()
    {
        if (Advertisement.isSupported)
        {
            Advertisement.Initialize(gameId);
        }
        yield break;
    }

    IEnumerator ListenAdsIsReady()
    {
        yield break;
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void RequestAdsState()
    {
        if (IsReady())
        {
            this.NoticeEvent(3);
        }
        else
        {
            // Each call keeps its own retry chain, so two calls made before the ad is ready end in
            // two code 3 notifications.
            Invoke("RequestAdsState", 2.0f);
        }

    }

    

    public void SetMainMenu(GameObject obj)
    {
        menu = obj.GetComponent<MenuBase>();
    }


    void NoticeEvent(int e)
    {
        if (menu)
        {
            menu.CallFunc("UnityAdsResult", e);
        }
    }

    public bool IsReady()
    {
        return Advertisement.IsReady(placementId);
    }

    [LuaCallCSharp(GenFlag.No)]
    public void ShowVideoAds()
    {
        if (Advertisement.IsReady(placementId))
        {
            // adsBlock must be assigned in the scene, since both this path and HandleShowResult
            // toggle it.
            adsBlock.SetActive(true);
            ShowOptions options = new ShowOptions();
            options.resultCallback = HandleShowResult;
            Advertisement.Show(placementId, options);
        }
        else
        {
            NoticeEvent(-2);
        }
    }

    void HandleShowResult(ShowResult result)
    {
        adsBlock.SetActive(false);
        if (result == ShowResult.Finished)
        {
            NoticeEvent(1);
        }
        else if (result == ShowResult.Skipped)
        {
            NoticeEvent(2);
        }
        else if (result == ShowResult.Failed)
        {
            NoticeEvent(-1);
        }
    }
}
