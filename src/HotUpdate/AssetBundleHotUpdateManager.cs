/*
 * Runs the resource hot update as a chain of Unity coroutines driven from CheckUpdate. It fetches
 * the gate JSON and rejects old engines or closed servers, then compares the packaged streaming
 * manifest with the server's. External bundles whose MD5 matches the server manifest are kept, and
 * the rest are downloaded into externalStorePath/autoUpdate before AssetBundleManager switches to
 * external resources. The stages share the three manifests, the server info and the m_stop flag. A
 * stage that fails sets m_stop and reports a status string to the Lua callback, and CheckUpdate
 * tests the flag before starting the next stage.
 */
using System;
using XLua;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Security.Cryptography;

namespace HotUpdate
{
    public class AssetBundleHotUpdateManager :Singleton<AssetBundleHotUpdateManager>
    {
        /// <summary>
        /// 应用程序包（只读，每次安装或升级后都会重新设置）
        /// </summary>
        Manifest m_streamingManifest;

        /// <summary>
        /// 外部文件包（可读写，需要保证磁盘持久化）
        /// </summary>
        Manifest m_externalManifest;

        /// <summary>
        /// Manifest fetched from the download server. Its entries are marked valid when a matching
        /// external file is found.
        /// </summary>
        Manifest m_webServerManifest;

        private LuaFunction m_callback;

        /// <summary>
        /// Set when a stage ends the process early. Later stages and the download loop test it.
        /// </summary>
        private bool m_stop = false;

        private ServerGateInfo m_serverInfo;

        /// <summary>
        /// Bundle names still to fetch, filled by CheckManifest.
        /// </summary>
        private List<string> m_needDownLoadList;

        private DownLoadAssetInfo m_downLoadAssetInfo = new DownLoadAssetInfo();
        // execute hot update process:
        // 1. check engine version, and report the app url when the engine needs an update, exit the hot update process
        // 2. load all manifest:streaming assets manifest[package versions], exterenal manifest[pat store path],
        //    and webserver manifest, check all loading files and get the download list
        // 3. there are two directory that store AB files, one is in streaming directory:[Application.streamingAssetsPath],
        //	  other one is in external:[persistent data path:AssetBundleHotUpdateMgr.Instance.externalStorePath]
        //	  hotUpdate:
        //					1.check streaming dir version and external dir's manitest
        //						(a) streaming version less than external, keep external resource
        //						(b) streaming version large than external or can't find exterenal version file, delete external directory
        //					2. search files in external directory, check all the files needed, delete redundance files and files mismatch with server MD5 code
        //					3. remove all file existed
        //					4. download all needed list to external directory
        public IEnumerator CheckUpdate(LuaFunction callback)
        {
            // All state is rebuilt on each call, so a retry after a failure starts from empty
            // manifests and an empty download list.
            m_streamingManifest = new Manifest();
            m_externalManifest = new Manifest();
            m_webServerManifest = new Manifest();
            m_stop = false;
            m_callback = callback;
            m_serverInfo = null;
            m_needDownLoadList = new List<string>();

            yield return CheckEngineVersion();
            if (!m_stop)
                yield return CheckManifest();
            else
                yield break;

            if (!m_stop)
                yield return DownLoadAllNeedUpdateBundle();
            else
                yield break;

            // Only after the downloads finish does AssetBundleManager switch to the external store
            // and then preload the resources needed before entering the game.
            if (!m_stop)
                yield return AssetBundleManager.UseExternalStoreResource();
            else
                yield break;
            if (!m_stop)
                yield return AssetBundleManager.LoadPreEnterGameRes();
            // "done" is sent only if no stage stopped the process.
            if (m_callback != null && !m_stop)
                m_callback.Action<string>("done");

        }

        private IEnumerator CheckEngineVersion()
        {
            // load server config to http sites
            string url = HotUpdateConfig.Instance.remoteGateConfigUrl;
            WWW www = new WWW(url);
            yield return www;
            // Checks run in a fixed order and the first hit stops the update: network error,
            // closed server, a minimum engine version above this build, then a positive
            // maintenance timestamp.
            if (www.isDone)
            {
				if (!string.IsNullOrEmpty(www.error))
				{
					Debug.LogError("无法获取网关文件:"+www.error);
					www.Dispose();
					m_stop = true;
					if (m_callback != null)
						m_callback.Action<string>("netError");
					yield break;
				}
                m_serverInfo = JsonUtility.FromJson<ServerGateInfo>(www.text);
                if (m_serverInfo.isCloseGameServer())
                {
                    m_stop = true;
                    if (m_callback != null)
                        m_callback.Action<string, string>("serverClose", m_serverInfo.getCloseServerTip());
                    www.Dispose();
                    yield break;
                }
                if (m_serverInfo.GetMinEngineVersion() > HotUpdateConfig.Instance.engineVersion)
                {
                    m_stop = true;
                    if (m_callback != null)
                        m_callback.Action<string, string>("engineUpdate", HotUpdateConfig.Instance.producetAppUrl);
                    www.Dispose();
                    yield break;
                }
                if (m_serverInfo.maintenanceTimeStamp > 0)
                {
                    m_stop = true;
                    if (m_callback != null)
                        m_callback.Action<string, int>("serverMaintain", m_serverInfo.maintenanceTimeStamp);
                    www.Dispose();
                    yield break;
                }
                string address = m_serverInfo.getServerAddress();
                if (!string.IsNullOrEmpty(address))
                {
                    // The address is split on the colon into the two callback arguments, as in
                    // host:port. This redirect does not set m_stop, so the update continues.
                    string[] addressParts = address.Split(new char[] { ':' });
                    if (m_callback != null)
                        m_callback.Action<string, string, string>("redirectServerAddress", addressParts[0], addressParts[1]);
                }


            }
            www.Dispose();
        }

        private IEnumerator CheckManifest()
        {
            // load local file first
            yield return InitLoadStreamFolderManifest();
            if (m_stop)
                yield break;

            // Packaged bundles are already at or above the server's resource version (for example
            // 12 vs 12). Old external downloads are discarded and the download list stays empty.
            if (m_streamingManifest.version >= m_serverInfo.GetResourceVersion())
            {
				DeleteDir(HotUpdateConfig.Instance.externalStorePath + "/autoUpdate");
                yield break;
            }

            // load backup manifest information
            yield return InitLoadExternalFolderManifest();
            // current streaming assets is newer than backup file, or can't find backup file
            // backup path must mismatch with mainfest version, so delete all backup.
            if (!m_externalManifest.loadSuccess || m_streamingManifest.version >= m_externalManifest.version)
            {
				DeleteDir(HotUpdateConfig.Instance.externalStorePath+"/autoUpdate");
            }

            // load remote file
            yield return InitLoadWebServerFolderManifest();
			// Recreated here because the previous step may have deleted it, and the scan below
			// needs it to exist.
			if (!Directory.Exists (HotUpdateConfig.Instance.externalStorePath+ "/autoUpdate")) {
				Directory.CreateDirectory (HotUpdateConfig.Instance.externalStorePath+ "/autoUpdate");
			}
            if (m_stop)
                yield break;

            // check all backup files, matched with webserver, move these files out from download list
			string [] fileNames = Directory.GetFiles (HotUpdateConfig.Instance.externalStorePath+ "/autoUpdate", "*" + HotUpdateConfig.ABExtention);
            int count = 0;
            foreach (var fileName in fileNames)
            {
                if (m_callback != null)
                    m_callback.Action<string, int, int>("checkFileMD5", count, fileNames.Length);
                count++;

                // Yields one frame per file so hashing many bundles does not stall a single frame.
                // The progress count sent above is 0-based.
                yield return new WaitForEndOfFrame();
                // Manifest keys are compared with the bare file name, so a bundle matches only if
                // its fileMap key equals that name.
                string abID = GetABFileId(fileName);

                // if backup dirctroy has file not existed in manifest from webserver, delete this file.
                if (m_webServerManifest.fileMap.ContainsKey(abID))
                {
                    // file in manifest from webserver, check md5
                    string checkMd5 = Helper.md5file(fileName);
                    AssetBundleInfo outInfo;
                    m_webServerManifest.fileMap.TryGetValue(abID, out outInfo);
                    if (outInfo.md5 == checkMd5)
                    {
                        // AssetBundleInfo is a reference type, so this marks the entry stored in
                        // the web manifest and keeps it out of the download list built below.
                        outInfo.valid = true;
                    }
                    else
                    {
                        File.Delete(fileName);
                    }
                }
                else
                {
                    File.Delete(fileName);
                }
            }

            // collect the files that need to be downloaded
            foreach (var item in m_webServerManifest.fileMap)
            {
                AssetBundleInfo outInfo;
                m_streamingManifest.fileMap.TryGetValue(item.Key, out outInfo);
                // A bundle is queued when the packaged copy is missing or differs and no verified
                // external copy exists. For example, web md5 X with streaming md5 X is skipped;
                // streaming Y with a matching external file is skipped; streaming Y without one is
                // queued.
                if (outInfo == null || outInfo.md5 != item.Value.md5)
                {
                    if (!item.Value.valid)
                    {
                        m_needDownLoadList.Add(item.Value.bundleName);
                    }
                }
            }
        }

        private IEnumerator DownLoadAllNeedUpdateBundle()
        {
            // need download file list
            List<string>.Enumerator mIter = m_needDownLoadList.GetEnumerator();
            int count = 0;
            // Downloads run one at a time, and the loop ends at the first failure. count is
            // 1-based, so the callback reports 1..N of N.
            while (!m_stop && mIter.MoveNext())
            {
                count++;
                if (m_callback != null)
                    m_callback.Action<string, int, int>("downLoadFile", count, m_needDownLoadList.Count);
                // This url is only logged; DownLoadSingleBundle builds the same one from path and
                // name.
                string url = HotUpdateConfig.Instance.GetDownLoadPathByServerInfo(m_serverInfo) + "/" + mIter.Current;
                Debug.Log("=== DownLoadFile:" + url);
                yield return DownLoadSingleBundle(HotUpdateConfig.Instance.GetDownLoadPathByServerInfo(m_serverInfo), mIter.Current);
            }
        }

        private IEnumerator DownLoadSingleBundle(string path, string bundleName)
        {
            string url = path + "/" + bundleName;
            WWW www = new WWW(url);
            yield return www;
            // An error sets m_stop and reports netError without saving. Otherwise the bytes are
            // written under the bundle name, overwriting any existing file.
            if (www.isDone && !string.IsNullOrEmpty(www.error))
            {
                m_stop = true;
                if (m_callback != null)
                    m_callback.Action<string>("netError");
                www.Dispose();
                yield break;
            }
            SaveDownloadFile(bundleName, www.bytes);
            www.Dispose();
            yield break;
        }

        private IEnumerator InitLoadStreamFolderManifest()
        {
            string url = HotUpdateConfig.Instance.streamingAssetPathUrl + "/" + HotUpdateConfig.versionConfigFileName;
            WWW www = new WWW(url);
            yield return www;
            if (www.isDone && !string.IsNullOrEmpty(www.error))
            {
                Debug.LogError("www Load Error:" + www.error);
                www.Dispose();
                m_stop = true;
                if (m_callback != null)
                    m_callback.Action<string>("localFileError");
                yield break;
            }

            // A file that loads but fails to parse is treated the same as a missing one.
            if (!m_streamingManifest.LoadFromString(www.text))
            {
                m_stop = true;
                if (m_callback != null)
                    m_callback.Action<string>("localFileError");
            }
            www.Dispose();

        }

        private IEnumerator InitLoadExternalFolderManifest()
        {
			string url = HotUpdateConfig.Instance.externalStorePathUrl + "/autoUpdate/" + HotUpdateConfig.versionConfigFileName;
            WWW www = new WWW(url);
            yield return www;
            // Unlike the other loads, failure here is not fatal. The manifest stays as
            // constructed, and CheckManifest decides from loadSuccess.
            if (www.isDone && !string.IsNullOrEmpty(www.error))
            {
                www.Dispose();
                yield break;
            }
            m_externalManifest.LoadFromString(www.text);
            www.Dispose();
        }

        private IEnumerator InitLoadWebServerFolderManifest()
        {
            // download version xml and save it.
            string url = HotUpdateConfig.Instance.GetDownLoadPathByServerInfo(m_serverInfo) + "/" + HotUpdateConfig.versionConfigFileName;
            WWW www = new WWW(url);
            yield return www;
            if (www.isDone && !string.IsNullOrEmpty(www.error))
            {
                m_stop = true;
                if (m_callback != null)
                    m_callback.Action<string>("netError");
                www.Dispose();
                yield break;
            }
            m_webServerManifest.LoadFromString(www.text);
            // The server's version file is stored only when it is newer than the packaged one. It
            // goes into the autoUpdate folder, where InitLoadExternalFolderManifest reads it on a
            // later run.
            if (m_webServerManifest.version > m_streamingManifest.version)
                SaveDownloadFile(HotUpdateConfig.versionConfigFileName, www.bytes);
            www.Dispose();
        }

        public string GetABFileId(string fileName)
        {
            // Drops the directory part, so dir/sub/file gives file.
            return Path.GetFileName(fileName);
        }

        private void DeleteDir(string dir)
		{
			// Deletes recursively and does nothing when the folder is absent.
			if (Directory.Exists (dir))
				Directory.Delete (dir,true);
        }

        private void SaveDownloadFile(string fileName, byte[] bytes)
        {
            // Creates autoUpdate on demand, so saves work even after CheckManifest has deleted the
            // folder.
            if (!Directory.Exists(HotUpdateConfig.Instance.externalStorePath+ "/autoUpdate"))
            {
				Directory.CreateDirectory(HotUpdateConfig.Instance.externalStorePath + "/autoUpdate");
            }
			File.WriteAllBytes(HotUpdateConfig.Instance.externalStorePath+ "/autoUpdate/"+ fileName, bytes);
			Debug.Log ("== SAVE:" + fileName + HotUpdateConfig.Instance.externalStorePath);
        }

        #region DownLoadDataStuffs
        private class DownLoadAssetInfo
        {
            public string url;
            public List<string> mAssetNameList = new List<string>();
        }
        #endregion
    }
}
