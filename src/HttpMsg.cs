/*
 * Runs two HTTP jobs as coroutines for Lua: posting a JSON string, and downloading a URL,
 * optionally into a file under the external store path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HotUpdate;
using UnityEngine;
using UnityEngine.Networking;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class HttpMsg : MonoBehaviour {
    // Start is called before the first frame update
    private void Start() { }

    // Update is called once per frame
    private void Update() { }

    [LuaCallCSharp(GenFlag.No)]
    public void SendMsg(string url, string msg) {
        StartCoroutine(Upload(url, msg));
    }

    [LuaCallCSharp(GenFlag.No)]
    public void LoadFile(string url, string savePath, LuaFunction onReturn) {
        StartCoroutine(DoDownLoad(url, savePath, onReturn));
    }

    [LuaCallCSharp(GenFlag.No)]
    IEnumerator DoDownLoad(string url, string savePath, LuaFunction onReturn) {
        var www = new WWW(url);
        yield return www;
        if (www.isDone) {
            if (!string.IsNullOrEmpty(www.error)) {
                if (onReturn != null)
                    onReturn.Action(false, www.error);
                www.Dispose();
            }
            else {
                if (!string.IsNullOrEmpty(savePath)) {
                    // For url ".../pack/b.png" and savePath "res", the file goes to
                    // externalStorePath/res/b.png.
                    var path = HotUpdateConfig.Instance.externalStorePath + "/" + savePath;
                    var filePath = path + "/" + Path.GetFileName(url);

                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    if (File.Exists(filePath))
                        File.Delete(filePath);

                    File.WriteAllBytes(filePath, www.bytes);
                }

                if (onReturn != null)
                    onReturn.Action(true, www);
                www.Dispose();
            }
        }
    }

    IEnumerator Upload(string url, string msg) {
        Debug.Log("###########  ErrorSend");
        // The body is the raw UTF-8 bytes of msg. The response is only logged, and no caller is
        // told the result.
        UnityWebRequest request = new UnityWebRequest(url, "POST");
        var bodyRaw = System.Text.Encoding.UTF8.GetBytes(msg);
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        yield return request.Send();

        Debug.Log("Status Code: " + request.responseCode + request.downloadHandler.text);
        request.Dispose();
    }
}
