/*
 * Parses an XML version manifest into a resource version and a map from bundle name to bundle info
 * with MD5 and dependencies.
 */
using System.Collections.Generic;
using System.Xml;

namespace HotUpdate
{
	/// <summary>
	/// < Manifest for assert update process
	/// </summary>
	public class Manifest
	{
		public bool loadSuccess= false;
		public int version = -1;

		public Dictionary<string, AssetBundleInfo> fileMap = new Dictionary<string, AssetBundleInfo> ();


		/// <summary>
		/// Expects a files root with an integer resourceVersion attribute and one element per
		/// bundle holding bundleName, md5 and optional deps children; malformed input throws rather
		/// than returning false, so loadSuccess stays false.
		/// </summary>
		public bool LoadFromString(string str)
		{
			XmlDocument doc = new XmlDocument ();
			doc.XmlResolver = null;
			doc.LoadXml (str);

			XmlNode main = doc.SelectSingleNode ("files");

			this.version = int.Parse(main.Attributes.GetNamedItem ("resourceVersion").InnerText);

			XmlNodeList childs = main.ChildNodes;
			foreach (XmlElement element in childs)
			{
				AssetBundleInfo info = new AssetBundleInfo ();
				info.vistName = string.Empty;
				info.bundleName = element.SelectSingleNode ("bundleName").InnerText;
				info.md5 = element.SelectSingleNode ("md5").InnerText;

				XmlNode depsNode = element.SelectSingleNode ("deps");
				if (depsNode != null) {
					XmlNodeList nlist = depsNode.ChildNodes;

					foreach (XmlElement dep in nlist) {
						info.AddDependence (dep.InnerText);
					}
				} 
				// Add throws on a duplicate bundle name, and also on a second call, because
				// fileMap is never cleared.
				fileMap.Add (info.bundleName, info);
			}

			this.loadSuccess = true;
			return true;
		}
	}
}
