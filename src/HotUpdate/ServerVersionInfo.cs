/*
 * Serializable server record: resource version, minimum compatible engine version, and server
 * switches with a closing tip.
 */
using System;

namespace HotUpdate
{
	[Serializable]
	public class ServerVersionInfo
	{
		public int resourceVersion;

		public int minEngineVersion; //兼容的引擎版本

		public int gateCloseAppflyer;//屏蔽Appflyer

		public int isCloseServer;
		public string closeServerTip;
	}

}
