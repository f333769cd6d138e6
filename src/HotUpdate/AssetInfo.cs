using UnityEngine;

namespace HotUpdate
{
	/// <summary>
	/// < Asset bundle information
	/// </summary>
	public class AssetInfo
	{
		public string bundleName;
		
		public string assetName;

		public string assetPath;
		

		/// <summary>
		/// Full form. The two-argument constructor below never sets assetPath, so it stays null
		/// there.
		/// </summary>
		public AssetInfo(string assetPath, string bundleName, string assetName)
		{
			this.assetPath = assetPath;
			this.bundleName = bundleName;
			this.assetName = assetName;
		}

		
		/// <summary>
		/// < Construction filed information for loading asset bundle use
		/// </summary>
		/// <param name="bundleName">< Bundle name</param>
		/// <param name="assetName">< Asset name</param>
		public AssetInfo(string bundleName, string assetName)
		{
			this.bundleName = bundleName;
			this.assetName = assetName;
		}
	}
}
