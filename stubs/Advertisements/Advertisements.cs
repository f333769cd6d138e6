// Stand-in for Unity Ads (UnityEngine.Advertisements): an ad that loads a frame after Initialize and plays, its result on a later frame.
using System;

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback { get; set; }
    }

    public static class Advertisement
    {
        /// <summary>The test switch: how a shown ad ends.</summary>
        public static ShowResult showResult = ShowResult.Finished;
        private static bool s_ready;

        public static bool isSupported
        {
            get
            {
                var p = Application.platform;
                return p == RuntimePlatform.Android || p == RuntimePlatform.IPhonePlayer || p == RuntimePlatform.WindowsEditor || p == RuntimePlatform.OSXEditor;
            }
        }

        public static void Initialize(string gameId)
        {
            Debug.Log("UnityAds: initialized " + gameId);
            s_ready = false;
            SdkCallbacks.Later(() => s_ready = true);
        }

        /// <summary>One ad serves every placement.</summary>
        public static bool IsReady(string placementId) { return s_ready; }

        /// <summary>Shows the loaded ad (an unready one fails); the next ad loads after the result.</summary>
        public static void Show(string placementId, ShowOptions options)
        {
            var result = s_ready ? showResult : ShowResult.Failed;
            s_ready = false;
            SdkCallbacks.Later(() =>
            {
                options.resultCallback?.Invoke(result);
                SdkCallbacks.Later(() => s_ready = true);
            });
        }
    }
}
