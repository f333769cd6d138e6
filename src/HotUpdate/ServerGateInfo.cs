/*
 * Holds server gate data deserialized from JSON, with one version block per distribution store. It
 * answers version, address and closure queries from the block that matches the current build.
 */
using System;

namespace HotUpdate {
    [Serializable]
    public class ServerGateInfo {

		public int maintenanceTimeStamp;
		
		public string gameServerAddressV6;
		
		public ServerVersionInfo GooglePlay;
		public ServerVersionInfo CafeBazaar;
		public ServerVersionInfo AppleStore;
		public ServerVersionInfo XiaoMiTest;
		public ServerVersionInfo IOSAustralia;
		public ServerVersionInfo OSX;

		public int GetMinEngineVersion()
		{
			ServerVersionInfo info = getVersionInfo();
			if (info != null)
			{
				return info.minEngineVersion;
			}
			return -1;
		}

		public int GetResourceVersion()
		{
			ServerVersionInfo info = getVersionInfo();
			if (info != null)
			{
				return info.resourceVersion;
			}
			return -1;
		}

		public string getServerAddress()
		{
			return gameServerAddressV6;
		}

		/// <summary>
		/// Closure is reported only when the test-version check in HotUpdateConfig passes. Every
		/// other build gets false, even if its isCloseServer is set.
		/// </summary>
		public bool isCloseGameServer()
		{
			ServerVersionInfo info = getVersionInfo();
			if (info != null && HotUpdateConfig.isXiaoMiTestVersion())
			{
				return info.isCloseServer > 0;
			}
			return false;
		}

		public string getCloseServerTip()
		{
			ServerVersionInfo info = getVersionInfo();
			if (info != null)
			{
				return info.closeServerTip;
			}
			return string.Empty;
		}

		/// <summary>
		/// Checks the HotUpdateConfig build flags in a fixed order and returns the first match. It
		/// returns null when no flag matches or the block was missing. In that case the getters
		/// return -1, an empty tip, or false.
		/// </summary>
		private ServerVersionInfo getVersionInfo()
		{
			if(HotUpdateConfig.isCafeVersion()) 
			{
				return CafeBazaar;
			}
			else if(HotUpdateConfig.isIOSVersion()) 
			{
				return AppleStore;
			}
			else if(HotUpdateConfig.isGooglePlayVersion()) 
			{
				return GooglePlay;
			}
			else if(HotUpdateConfig.isXiaoMiTestVersion()) 
			{
				return XiaoMiTest;
			}
			else if(HotUpdateConfig.isIOSAustraliaVersion()) 
			{
				return IOSAustralia;
			}else if(HotUpdateConfig.isOSXVersion()) 
			{
				return OSX;
			}
			return null;
		}
    }

}
