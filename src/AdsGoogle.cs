/*
 * Exposes Google Mobile Ads rewarded video to Lua through XLua. Start initializes the SDK and
 * attaches all seven handlers to the shared RewardBasedVideoAd instance. Callers then use
 * RequestRewardBasedVideo to load an ad and ShowVideoAds once it has loaded. Every SDK event
 * except a load failure is logged and passed on as an AdsMode code to the menu's GoogleAdModResult
 * function, provided SetMainMenu has run. A failed load instead schedules another load ten seconds
 * later.
 */
using System;
using System.Collections;
using UnityEngine;
using GoogleMobileAds.Api;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class AdsGoogle : MonoBehaviour  {
    
    private RewardBasedVideoAd rewardBasedVideo;
    private float deltaTime = 0.0f;
    private static string outputMessage = string.Empty;
    private MenuBase menu;
    /// <summary>
    /// Gates initialization, loading and showing; while false, rewardBasedVideo is never assigned,
    /// and both public ad calls return before touching it.
    /// </summary>
    private bool effective = true;

    public static string OutputMessage
    {
        set { outputMessage = value;  }
    }
    
    public void Start()
    {
        if (effective)
        {
            StartCoroutine(InitAdsGoogle());
        }
    }

    /// <summary>
    /// Handlers are attached here, before any LoadAd call is possible, since
    /// RequestRewardBasedVideo relies on the instance set here; the coroutine ends at its first
    /// step, so all of this runs inside the Start call.
    /// </summary>
    IEnumerator InitAdsGoogle()
    {
        string appid = "YOUR_ADMOB_APP_ID";
        MobileAds.Initialize(appid);
        this.rewardBasedVideo = RewardBasedVideoAd.Instance;
        this.rewardBasedVideo.OnAdLoaded += this.HandleRewardBasedVideoLoaded;
        this.rewardBasedVideo.OnAdFailedToLoad += this.HandleRewardBasedVideoFailedToLoad;
        this.rewardBasedVideo.OnAdOpening += this.HandleRewardBasedVideoOpened;
        this.rewardBasedVideo.OnAdStarted += this.HandleRewardBasedVideoStarted;
        this.rewardBasedVideo.OnAdRewarded += this.HandleRewardBasedVideoRewarded;
        this.rewardBasedVideo.OnAdClosed += this.HandleRewardBasedVideoClosed;
        this.rewardBasedVideo.OnAdLeavingApplication += this.HandleRewardBasedVideoLeftApplication;
        yield break;
    }

    public void Update()
    {
        // Exponential smoothing of frame time that closes 10% of the gap each frame: from 0 with
        // 0.016 s frames it reads 0.0016, then about 0.0030.
        deltaTime += (Time.deltaTime - deltaTime) * 0.1f;
    }

    private AdRequest CreateAdRequest()
    {
        AdRequest.Builder builder = new AdRequest.Builder();
        // The npa extra set to 1 asks AdMob for non-personalized ads on every request.
        builder.AddExtra("npa", "1");
        return builder.Build();
    }

    [LuaCallCSharp(GenFlag.No)]
    public void RequestRewardBasedVideo()
    {
        // Must run after Start has assigned rewardBasedVideo, because the load call goes through
        // that field.
        string adUnitId = "YOUR_ADMOB_REWARDED_AD_UNIT_ID";
        if(effective)
            this.rewardBasedVideo.LoadAd(this.CreateAdRequest(), adUnitId);
    }

    [LuaCallCSharp(GenFlag.No)]
    public void ShowVideoAds()
    {
        if (!effective)
        {
            return;
        }
        if (this.rewardBasedVideo.IsLoaded())
        {
            this.rewardBasedVideo.Show();
        }
        else
        {
            MonoBehaviour.print("Reward based video ad is not ready yet");
        }
    }

    private void NoticeEvent(int e)
    {
        // Unity's object test skips the call both before SetMainMenu and after the menu component
        // has been destroyed.
        if (menu)
        {
            menu.CallFunc("GoogleAdModResult", e);
        }
    }

    public void SetMainMenu(GameObject obj)
    {
        menu = obj.GetComponent<MenuBase>();
    }

    #region RewardBasedVideo callback handlers

    public void HandleRewardBasedVideoLoaded(object sender, EventArgs args) {
		MonoBehaviour.print("HandleRewardBasedVideoLoaded event received");
        this.NoticeEvent((int)AdsMode.ADSREADY);
    }

    public void HandleRewardBasedVideoFailedToLoad(object sender, AdFailedToLoadEventArgs args) {
		MonoBehaviour.print("HandleRewardBasedVideoFailedToLoad event received with message: " + args.Message);
        // Invoke finds the method by name, so renaming RequestRewardBasedVideo breaks the retry;
        // each further failure schedules another attempt ten seconds later.
        Invoke("RequestRewardBasedVideo", 10.0f);
    }

    public void HandleRewardBasedVideoOpened(object sender, EventArgs args)
    {
        MonoBehaviour.print("HandleRewardBasedVideoOpened event received");
        this.NoticeEvent((int)AdsMode.ADSSHOW);
    }

    public void HandleRewardBasedVideoStarted(object sender, EventArgs args) {
		MonoBehaviour.print("HandleRewardBasedVideoStarted event received");
        this.NoticeEvent((int)AdsMode.ADSVIDEOSTART);
    }

    public void HandleRewardBasedVideoClosed(object sender, EventArgs args) {
		MonoBehaviour.print("HandleRewardBasedVideoClosed event received");
        this.NoticeEvent((int)AdsMode.ADSHIDE);
    }

    public void HandleRewardBasedVideoRewarded(object sender, Reward args) {
        string type = args.Type;
        double amount = args.Amount;
        MonoBehaviour.print(
			"HandleRewardBasedVideoRewarded event received for " + amount.ToString() + " " + type);
        // Amount and type only go to the log; the menu receives just the ADSREWARD code.
        this.NoticeEvent((int)AdsMode.ADSREWARD);
    }

    public void HandleRewardBasedVideoLeftApplication(object sender, EventArgs args) {
		MonoBehaviour.print("HandleRewardBasedVideoLeftApplication event received");
        this.NoticeEvent((int)AdsMode.ADSLEAVE);
    }
    #endregion
}
