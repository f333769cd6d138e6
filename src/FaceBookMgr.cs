/*
 * Wraps the Facebook SDK for Lua code: SDK start-up on Awake and on resume, login and logout,
 * token and user-id queries, the friend list, profile pictures and app requests. Results go back
 * to Lua through a LuaTable handler or a LuaFunction. Profile pictures are cached in m_idResMap
 * and in files under externalStorePath/fbprofile, and they fill in asynchronously, so
 * GetFriendPicture must be polled until it returns a sprite. When effective is false, the
 * start-up, login and token methods return at once with empty or false values, while IsInited
 * reports true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Facebook.MiniJSON;
using Facebook.Unity;
using HotUpdate;
using UnityEngine;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class FaceBookMgr : MonoBehaviour, IThirdPartLogin {
    private static InitDelegate rx;
    /// <summary>
    /// Sprite cache keyed by user id. A null value means a load is in flight, and a failed load
    /// removes the entry.
    /// </summary>
    public Dictionary<string, Sprite> m_idResMap = new Dictionary<string, Sprite>();

    private bool effective = true;

    /// <summary>
    /// FB.Init runs only while the SDK is not yet initialized; otherwise only the app-activation
    /// event is sent.
    /// </summary>
    private void Awake() {
        if (!effective)
            return;

        if (!FB.IsInitialized)
            FB.Init(InitCallback, OnHideUnity);
        else
            FB.ActivateApp();
    }

    // Start is called before the first frame update
    private void Start() { }

    public bool IsInited() {
        // When disabled this reports true, so a caller polling it sees the manager as ready.
        return !effective ? true : FB.IsInitialized;
    }

    private void InitCallback() {
        if (!effective)
            return;

        if (FB.IsInitialized) {
            print("================== FB INIT SUCC");
            FB.ActivateApp();
        } else {
            print("================== FB INIT FAILED");
            Debug.Log("Failed to Initialize the Facebook SDK");
        }
    }

    private void OnHideUnity(bool isGameShown) { }

    private void OnApplicationPause(bool pauseStatus) {
        if (!effective)
            return;

        // On resume (pauseStatus false) activation is logged again, and if start-up has not
        // finished, the SDK is initialized once more with an activating callback.
        if (!pauseStatus) {
            if (FB.IsInitialized)
                FB.ActivateApp();
            else
                FB.Init(() => {
                    FB.ActivateApp();
                }, null);
        }
    }

    //获取当前token
    public string GetCurrentToken() {
        if (!effective)
            return string.Empty;

        if (!FB.IsInitialized)
            return string.Empty;

        var accessToken = AccessToken.CurrentAccessToken;
        if (accessToken == null)
            return string.Empty;

        return accessToken.TokenString;
    }

    //获取userId
    public string GetUserId() {
        if (!effective)
            return string.Empty;

        if (!FB.IsInitialized)
            return string.Empty;

        var accessToken = AccessToken.CurrentAccessToken;
        if (accessToken == null)
            return string.Empty;

        return accessToken.UserId;
    }

    //返回是否已经登陆
    public bool IsLoggedIn() {
        if (!effective)
            return false;

        // Reading FB.IsLoggedIn before initialization is avoided; an uninitialized SDK counts as
        // logged out.
        return FB.IsInitialized ? FB.IsLoggedIn : false;
    }

    //退出登录
    public void LoginOut() {
        if (!effective)
            return;

        if (FB.IsInitialized)
            FB.LogOut();
    }

    //登陆
    public void LoginIn(LuaTable handler) {
        if (!effective)
            return;

        var permissions = new List<string>() {
            "public_profile",
            "email",
            "user_friends"
        };

        // Success is judged by FB.IsLoggedIn, not by the result. OnLoginSuccess gets (userId,
        // token) and OnLoginFailed gets the error text. A cancel also takes the failure branch.
        FB.LogInWithReadPermissions(permissions, result => {
            if (FB.IsLoggedIn) {
                var token = AccessToken.CurrentAccessToken;

                var func = handler.Get<string, LuaFunction>("OnLoginSuccess");
                if (func != null)
                    func.Action(token.UserId, token.TokenString);
            }
            else {
                Debug.Log("User cancelled login");
                var func = handler.Get<string, LuaFunction>("OnLoginFailed");
                if (func != null)
                    func.Action(result.Error);
            }
        });
    }

    // 获取已登录用户的好友
    public void GetFriendsPlayingThisGame(LuaFunction onSuccessCallback, LuaTable friendNames) {
        var query = "/me/friends";
        FB.API(query, HttpMethod.GET, result => {
            // Expects JSON with a "data" list whose entries hold "id" and "name". friendNames is filled as
            // id -> name, then onSuccessCallback receives 0; a failed request gives it 1.
            if (!string.IsNullOrEmpty(result.Error)) {
                onSuccessCallback.Action(1);
                return;
            }
            var dictionary = (Dictionary<string, object>)Json.Deserialize(result.RawResult);
            var friendsList = (List<object>)dictionary["data"];

            Debug.Log("/me/friends " + result.RawResult);

            // Each friend id becomes a key in friendNames with the name as its value, and a
            // repeated id overwrites the earlier one.
            foreach (var dict in friendsList)
                friendNames.Set(((Dictionary<string, object>)dict)["id"].ToString(), ((Dictionary<string, object>)dict)["name"].ToString());

            onSuccessCallback.Action(0);
        }, null);
    }

    //加载用户图像，如 id == me 则是自己的
    public Sprite GetFriendPicture(string id) {
        // A hit returns whatever is stored, which is null while a load for that id is still
        // pending.
        if (m_idResMap.ContainsKey(id)) {
            m_idResMap.TryGetValue(id, out var res);
            return res;
        }

        // The null placeholder makes later calls for the same id return from the cache instead of
        // starting a second load.
        m_idResMap.Add(id, null);

        var path = HotUpdateConfig.Instance.externalStorePath + "/fbprofile/" + id;
        if (File.Exists(path)) {
            var info = new FileInfo(path);
            // 18000 seconds is 5 hours. A file written 6 hours ago fails the check, so it is
            // deleted and fetched again; one written 2 hours ago is read from disk.
            if (info.LastWriteTime.AddSeconds(18000).CompareTo(System.DateTime.Now) < 0) {
                File.Delete(path);
                loadPictureFromAPI(id);
            }
            else { StartCoroutine(loadPictureFromFile(id)); }
        }
        else {
            //从API拿
            loadPictureFromAPI(id);
        }

        // A miss always returns null. The sprite only becomes available on a later call, after a
        // loader has replaced the placeholder.
        return null;
    }

    private void loadPictureFromAPI(string id) {
        // A 128x128 square is requested so that it matches the fixed Rect used in Sprite.Create.
        var query = string.Format("/{0}/picture?type=square&height=128&width=128", id);
        FB.API(query, HttpMethod.GET, result => {
            if (string.IsNullOrEmpty(result.Error)) {
                // The placeholder is removed first because Dictionary.Add throws on an existing
                // key.
                if (m_idResMap.ContainsKey(id))
                    m_idResMap.Remove(id);

                m_idResMap.Add(id, Sprite.Create(result.Texture, new Rect(0, 0, 128, 128), new Vector2()));
                if (!Directory.Exists(HotUpdateConfig.Instance.externalStorePath + "/fbprofile")) Directory.CreateDirectory(HotUpdateConfig.Instance.externalStorePath + "/fbprofile");
                // The picture is saved as JPEG. Its new write time restarts the 5-hour window
                // checked in GetFriendPicture.
                File.WriteAllBytes(HotUpdateConfig.Instance.externalStorePath + "/fbprofile/" + id, result.Texture.EncodeToJPG());
            }
            else {
                Debug.Log("==== failed:" + id + " " + result.RawResult + "  " + query);
                // Dropping the placeholder lets the next GetFriendPicture call try again.
                if (m_idResMap.ContainsKey(id))
                    m_idResMap.Remove(id);
            }
        });
    }

    private System.Collections.IEnumerator loadPictureFromFile(string id) {
        // The same fbprofile file, addressed through the URL form of the store path so that WWW
        // can read it.
        var url = HotUpdateConfig.Instance.externalStorePathUrl + "/fbprofile/" + id; //本地图片地址
        var www = new WWW(url);
        yield return www;

        if (www.isDone && !string.IsNullOrEmpty(www.error)) {
            Debug.Log("=== loadFailed:" + url + " " + www.error);

            if (m_idResMap.ContainsKey(id))
                m_idResMap.Remove(id);

            www.Dispose();
            yield break;
        }

        // The load succeeded, so the placeholder is replaced with the decoded texture.
        if (m_idResMap.ContainsKey(id))
            m_idResMap.Remove(id);

        m_idResMap.Add(id, Sprite.Create(www.texture, new Rect(0, 0, 128, 128), new Vector2()));
        www.Dispose();
    }

    /// 发送请求
    public void GameRequest(string strContent, string strTitle, LuaFunction onSuccess) {
        // onSuccess receives 0 when the request is sent, otherwise 1 with the error text (none when cancelled).
        FB.AppRequest(strContent, null, null, null, null, string.Empty, strTitle, result => {
            // A cancel gets code 1 even without error text.
            if (string.IsNullOrEmpty(result.Error) && !result.Cancelled)
                onSuccess.Action(0, result.Error);
            else
                onSuccess.Action(1, result.Error);
        });
    }
}
