/*
 * Holds build-time version constants and the URLs the hot-update code needs for each channel and
 * platform. The channel comes from getAppChannel. Each is…Version check compares that id to a
 * different number, so at most one check is true. The constructor and engineVersion both branch on
 * these checks. The constructor fills the readonly URL fields once, from Application.platform and
 * the channel, while engineVersion and GetDownLoadPathByServerInfo are recomputed on every call.
 * Because getAppChannel returns 1, only isGooglePlayVersion is true in this build.
 */
using System;
using UnityEngine;

namespace HotUpdate
{
    public class HotUpdateConfig : Singleton<HotUpdateConfig>
    {
        //以后所有配置
        //云端谷歌play 外服
        public const int androidResourceVersion = 63;
        public const int iOSResourceVersion = 43;
        /// <summary>
        /// engineVersion returns one of these five values, picked by whichever channel check
        /// matches; for example, channel 1 gives 11 and channel 10 gives 8.
        /// </summary>
        public const int channelCafeBazaarEngineVersion = 8;
        public const int channelAppstoreEngineVersion = 9;
        public const int channelGooglePlayEngineVersion = 11;
        public const int channelXiaoMiEngineVersion = 4;
        public const int channeliOSAustraliaEngineVersion = 2;

        public const int androidVersionCode = 19;
        public const string androidVersionName = "1.2.6";
        
        /// <summary>
        /// iOS原始审核
        /// </summary>
        public const int iOSBuildNumber = 12;  //ios
        public const string iOSVersionName = "1.2.6";
        
        /// <summary>
        /// iOS新审核
        /// </summary>
        public const int iOSAustraliaBuildNumber = 1;  //ios
        public const string iOSAustraliaVersionName = "1.0.0";
        
        /// <summary>
        /// Root of remoteGateConfigUrl and of every path GetDownLoadPathByServerInfo builds; each
        /// appended suffix starts with a slash, so the root is written without a trailing one.
        /// </summary>
        public const string remoteGateUrl = "https://download.game.example";

        /// <summary>
        /// 资源配置文件
        /// </summary>
        public const string versionConfigFileName = "version.xml";
        
        /// <summary>
        /// ab后缀
        /// </summary>
        public const string ABExtention = ".ab";

        /// <summary>
        /// Assigned only in the constructor: the gate root plus version_new.json, or
        /// version_xiaomiBeta.json when the channel id is 3.
        /// </summary>
        public readonly string remoteGateConfigUrl;

        /// <summary>
        /// streamingAsset加载资源链接
        /// </summary>
        public readonly string streamingAssetPathUrl;

        /// <summary>
        /// app沙盒目录
        /// </summary>
        public readonly string externalStorePathUrl;
        
        /// <summary>
        /// 上架应用链接
        /// </summary>
        public readonly string producetAppUrl;
        
        /// <summary>
        /// 上架应用打分链接
        /// </summary>
        public readonly string producetRateUrl;
        
        /// <summary>
        /// app沙盒目录
        /// </summary>
        public readonly string externalStorePath;

        public HotUpdateConfig()
        {
            remoteGateConfigUrl = remoteGateUrl + "/version_new.json";
            // Overwrites the default assigned just above, so the separate beta file applies only
            // when getAppChannel returns 3.
            if (HotUpdateConfig.isXiaoMiTestVersion())
            {
                remoteGateConfigUrl = remoteGateUrl + "/version_xiaomiBeta.json";
            }
            // Plain file-system path with no scheme, set before the platform branches so it is
            // filled on every platform.
            externalStorePath = Application.persistentDataPath;
           
            // A platform outside these three branches, for example a Linux or WebGL player, leaves
            // streamingAssetPathUrl and externalStorePathUrl null.
            if (Application.platform == RuntimePlatform.WindowsEditor
                || Application.platform == RuntimePlatform.OSXEditor
                || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                streamingAssetPathUrl = "file:///" + Application.streamingAssetsPath;
                externalStorePathUrl = Application.persistentDataPath;
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                streamingAssetPathUrl = "jar:file://" + Application.dataPath + "!/assets";
                externalStorePathUrl = "file://" + Application.persistentDataPath;
            }

            else if (Application.platform == RuntimePlatform.IPhonePlayer
                || Application.platform == RuntimePlatform.OSXPlayer)
            {
                streamingAssetPathUrl = "file:///" + Application.streamingAssetsPath;
                externalStorePathUrl = "file:///" + Application.persistentDataPath;
            }

            // 渠道定相关连接
            if (isCafeVersion())
            {
                producetAppUrl = "https://cafebazaar.ir/app/com.example.game/";
                producetRateUrl = producetAppUrl;
            }
            else if (isGooglePlayVersion())
            {
                producetAppUrl = "https://play.google.com/store/apps/details?id=com.example.game";
                producetRateUrl = producetAppUrl;
            }
            else if (isIOSVersion())
            {
                producetAppUrl = "itms-apps://itunes.apple.com/app/idAPPSTORE_APP_ID";
                // The two iOS channels (2 and 4) use separate app and review-page links, while the
                // other channels reuse the app page as the rating link.
                producetRateUrl = "itms-apps://itunes.apple.com/WebObjects/MZStore.woa/wa/viewContentsUserReviews?type=Purple+Software&onlyLatestVersion=true&pageNumber=0&sortOrdering=1&id=APPSTORE_APP_ID";
            }
            else if(isXiaoMiTestVersion())
            {
                producetAppUrl = "http://app.mi.com/details?id=com.example.game.mi";
                producetRateUrl = producetAppUrl;
            }
            else if(isIOSAustraliaVersion())
            {
                // 应用商店打分
                producetAppUrl = "itms-apps://itunes.apple.com/app/idAPPSTORE_AUSTRALIA_APP_ID";
                producetRateUrl = "itms-apps://itunes.apple.com/WebObjects/MZStore.woa/wa/viewContentsUserReviews?type=Purple+Software&onlyLatestVersion=true&pageNumber=0&sortOrdering=1&id=APPSTORE_AUSTRALIA_APP_ID";
            }else
            {
                // Fallback for any channel id without a branch here, including 20 (isOSXVersion),
                // which therefore gets the same store page as channel 1.
                producetAppUrl = "https://play.google.com/store/apps/details?id=com.example.game";
                producetRateUrl = producetAppUrl;
            }
        }

        /// <summary>
        /// 获取渠道标识的包
        /// </summary>
        public static int getAppChannel()
        {
           // Fixed channel id from which every is…Version check, and so every channel-dependent
           // value in this class, is derived.
           return 1;
        }
        /// <summary>
        /// 兼容引擎版本
        /// </summary>
        public int engineVersion
        {
            get
            {
                // Branch order does not change the result because the channel ids are distinct;
                // for example, with channel 1 the Cafe and iOS checks fail and
                // channelGooglePlayEngineVersion, 11, is returned.
                if (HotUpdateConfig.isCafeVersion())
                {
                    return HotUpdateConfig.channelCafeBazaarEngineVersion;
                }
                else if (HotUpdateConfig.isIOSVersion())
                {
                    return HotUpdateConfig.channelAppstoreEngineVersion;
                }
                else if(HotUpdateConfig.isGooglePlayVersion()){
                    return HotUpdateConfig.channelGooglePlayEngineVersion;
                }
                else if (HotUpdateConfig.isXiaoMiTestVersion())
                {
                    return HotUpdateConfig.channelXiaoMiEngineVersion;
                }
                else if (HotUpdateConfig.isIOSAustraliaVersion())
                {
                    return HotUpdateConfig.channeliOSAustraliaEngineVersion;
                }
                
                else if (HotUpdateConfig.isOSXVersion())
                {
                    return 1;
                }
                else {
                    // Any channel id without a case, for example 5, falls through to -1; channel
                    // 20 gets 1 from the branch above.
                    return -1;
                }
            }
        }

        /// <summary>
        /// 是否是卡飒渠道
        /// </summary>
        public static bool isCafeVersion()
        {
            // The ids in use are 10, 1, 3, 2, 4 and 20, one per check, and each check calls
            // getAppChannel again.
            return getAppChannel() == 10;
        }

        /// <summary>
        /// 是否是play渠道
        /// </summary>
        public static bool isGooglePlayVersion()
        {
            return getAppChannel() == 1;
        }

        /// <summary>
        /// 是否是小米渠道
        /// </summary>
        public static bool isXiaoMiTestVersion()
        {
            return getAppChannel() == 3;
        }

        /// <summary>
        /// 是否是IOS原始渠道
        /// </summary>
        public static bool isIOSVersion()
        {
            return getAppChannel() == 2;
        }

        /// <summary>
        /// 是否是IOS新渠道
        /// </summary>
        public static bool isIOSAustraliaVersion()
        {
            return getAppChannel() == 4;
        }

        /// <summary>
        /// 是否是电脑渠道
        /// </summary>
        public static bool isOSXVersion()
        {
            return getAppChannel() == 20;
        }

        /// <summary>
        /// 根据渠道返回对应下载链接
        /// </summary>
        /// <returns></returns>
        public string GetDownLoadPathByServerInfo(ServerGateInfo info) {
            // Stays empty when the platform matches no branch, so callers get an empty string
            // rather than null.
            string productUrl = String.Empty;
            if (Application.platform == RuntimePlatform.WindowsEditor
                || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                // Windows editor and player fetch the Android folder, the same as Android devices;
                // if GetResourceVersion gives 63, the result is remoteGateUrl followed by
                // /Android/63.
                productUrl = HotUpdateConfig.remoteGateUrl + "/Android/" + info.GetResourceVersion();
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                productUrl = HotUpdateConfig.remoteGateUrl + "/Android/" + info.GetResourceVersion();
            }
            else if(Application.platform == RuntimePlatform.IPhonePlayer) 
            {
                productUrl = HotUpdateConfig.remoteGateUrl + "/iOS/" + info.GetResourceVersion();
            }
            else if(Application.platform == RuntimePlatform.OSXEditor
                || Application.platform == RuntimePlatform.OSXPlayer){
                // macOS editor and player use the StandaloneOSX folder, and iOS devices use the
                // iOS folder.
                productUrl = HotUpdateConfig.remoteGateUrl + "/StandaloneOSX/" + info.GetResourceVersion();
            }
            return productUrl;
        }
    }
}
