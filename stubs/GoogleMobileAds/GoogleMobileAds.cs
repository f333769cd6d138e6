// Stand-in for Google Mobile Ads (GoogleMobileAds.Api): a rewarded video that loads and plays, its events raised on later frames.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GoogleMobileAds.Api
{
    public static class MobileAds
    {
        /// <summary>
        /// Only writes the app id to the log; the real SDK starts its native ad service here.
        /// </summary>
        public static void Initialize(string appId) { Debug.Log("MobileAds: initialized " + appId); }
    }

    public class AdRequest
    {
        private readonly Dictionary<string, string> m_extras;

        private AdRequest(Dictionary<string, string> extras) { m_extras = extras; }

        public class Builder
        {
            private readonly Dictionary<string, string> m_extras = new Dictionary<string, string>();

            public Builder AddExtra(string key, string value)
            {
                m_extras[key] = value;
                return this;
            }

            public AdRequest Build() { return new AdRequest(new Dictionary<string, string>(m_extras)); }
        }

        public override string ToString() { return string.Join("&", m_extras.Select(e => e.Key + "=" + e.Value)); }
    }

    public class AdFailedToLoadEventArgs : EventArgs
    {
        public string Message { get; internal set; }
    }

    public class Reward : EventArgs
    {
        public string Type { get; internal set; }
        public double Amount { get; internal set; }
    }

    public class RewardBasedVideoAd
    {
        /// <summary>The test switch: when set, loads fail with this message.</summary>
        public static string loadError;
        private bool m_loaded;

        public static RewardBasedVideoAd Instance { get; } = new RewardBasedVideoAd();

        public event EventHandler<EventArgs> OnAdLoaded;
        public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
        public event EventHandler<EventArgs> OnAdOpening;
        public event EventHandler<EventArgs> OnAdStarted;
        public event EventHandler<Reward> OnAdRewarded;
        public event EventHandler<EventArgs> OnAdClosed;
        public event EventHandler<EventArgs> OnAdLeavingApplication;

        public void LoadAd(AdRequest request, string adUnitId)
        {
            Debug.Log("MobileAds: loading " + adUnitId + " " + request);
            SdkCallbacks.Later(() =>
            {
                m_loaded = loadError == null;
                if (m_loaded) OnAdLoaded?.Invoke(this, EventArgs.Empty);
                else OnAdFailedToLoad?.Invoke(this, new AdFailedToLoadEventArgs { Message = loadError });
            });
        }

        public bool IsLoaded() { return m_loaded; }

        /// <summary>Plays the loaded ad to its end: opening, started, rewarded and closed, a frame apart. The ad is used up.</summary>
        public void Show()
        {
            if (!m_loaded) return;
            m_loaded = false;
            SdkCallbacks.Later(() => OnAdOpening?.Invoke(this, EventArgs.Empty), 1);
            SdkCallbacks.Later(() => OnAdStarted?.Invoke(this, EventArgs.Empty), 2);
            // Every shown ad plays to its end and pays type "reward" with amount 1. With the real
            // SDK the reward is set for the ad unit, and a viewer who closes early gets nothing.
            SdkCallbacks.Later(() => OnAdRewarded?.Invoke(this, new Reward { Type = "reward", Amount = 1 }), 3);
            SdkCallbacks.Later(() => OnAdClosed?.Invoke(this, EventArgs.Empty), 4);
        }
    }
}
