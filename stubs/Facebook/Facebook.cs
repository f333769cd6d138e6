// Stand-in for the Facebook SDK (Facebook.Unity): init, a local login, Graph answers read from the folder FB_GRAPH_DIR, app requests; callbacks on a later frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace Facebook.Unity
{
    public delegate void InitDelegate();

    public delegate void HideUnityDelegate(bool isUnityShown);

    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public enum HttpMethod { GET }

    public interface IResult
    {
        string Error { get; }
        string RawResult { get; }
        bool Cancelled { get; }
    }

    public interface ILoginResult : IResult { }

    public interface IAppRequestResult : IResult { }

    public interface IGraphResult : IResult
    {
        Texture2D Texture { get; }
    }

    internal sealed class Result : ILoginResult, IAppRequestResult, IGraphResult
    {
        public string Error { get; set; }
        public string RawResult { get; set; }
        public bool Cancelled { get; set; }
        public Texture2D Texture { get; set; }

        public static Result Failed(string error)
        {
            return new Result { Error = error, RawResult = JsonSerializer.Serialize(new { error = new { message = error } }) };
        }
    }

    public class AccessToken
    {
        public static AccessToken CurrentAccessToken { get; internal set; }
        public string TokenString { get; internal set; }
        public string UserId { get; internal set; }
    }

    public static class FB
    {
        /// <summary>The test switch: when set, logins fail with this error.</summary>
        public static string loginError;
        /// <summary>The test switch: when set, the user cancels the app request dialog.</summary>
        public static bool requestCancelled;
        /// <summary>
        /// The user id is a random 15-digit number drawn once per process, so every login in one
        /// run gets the same id, unlike the real SDK, which gives the user's Facebook id.
        /// </summary>
        private static readonly string s_userId = new System.Random().NextInt64(100000000000000, 999999999999999).ToString();

        public static bool IsInitialized { get; private set; }
        public static bool IsLoggedIn { get { return AccessToken.CurrentAccessToken != null; } }

        /// <summary>
        /// onHideUnity is never called here, whereas the real SDK may call it when the app is
        /// hidden behind a Facebook dialog.
        /// </summary>
        public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity)
        {
            SdkCallbacks.Later(() =>
            {
                IsInitialized = true;
                onInitComplete?.Invoke();
            });
        }

        public static void ActivateApp() { Debug.Log("Facebook: app event fb_mobile_activate_app"); }

        /// <summary>Logs in the stand-in's local user with a new token.</summary>
        public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
        {
            var granted = string.Join(",", permissions);
            SdkCallbacks.Later(() =>
            {
                if (!IsInitialized || loginError != null)
                {
                    callback(Result.Failed(loginError ?? "FB.Init has not finished"));
                    return;
                }
                var token = new AccessToken { UserId = s_userId, TokenString = Guid.NewGuid().ToString("N") };
                AccessToken.CurrentAccessToken = token;
                callback(new Result { RawResult = JsonSerializer.Serialize(new { user_id = token.UserId, access_token = token.TokenString, granted_permissions = granted }) });
            });
        }

        public static void LogOut() { AccessToken.CurrentAccessToken = null; }

        /// <summary>Answers a query from the file FB_GRAPH_DIR/path (path without the leading / and the part after ?).</summary>
        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback, IDictionary<string, string> formData = null)
        {
            // The method and formData are ignored and no network request is made; the answer is
            // read from a local file instead of the Graph API.
            var dir = Environment.GetEnvironmentVariable("FB_GRAPH_DIR");
            var file = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, query.Split('?')[0].Trim('/'));
            SdkCallbacks.Later(() =>
            {
                if (!IsInitialized) callback(Result.Failed("FB.Init has not finished"));
                else if (file == null || !File.Exists(file)) callback(Result.Failed("Graph API: no answer for " + query));
                else
                {
                    var bytes = File.ReadAllBytes(file);
                    var texture = new Texture2D(2, 2);
                    texture.LoadImage(bytes);
                    callback(new Result { RawResult = Encoding.UTF8.GetString(bytes), Texture = texture });
                }
            });
        }

        /// <summary>
        /// Here filters, excludeIds, maxRecipients and data are ignored, and no dialog is shown.
        /// </summary>
        public static void AppRequest(string message, IEnumerable<string> to = null, IEnumerable<object> filters = null, IEnumerable<string> excludeIds = null,
            int? maxRecipients = null, string data = "", string title = "", FacebookDelegate<IAppRequestResult> callback = null)
        {
            Debug.Log("Facebook: app request \"" + title + "\": " + message);
            SdkCallbacks.Later(() =>
            {
                if (!IsInitialized) callback?.Invoke(Result.Failed("FB.Init has not finished"));
                else if (requestCancelled) callback?.Invoke(new Result { Cancelled = true, RawResult = JsonSerializer.Serialize(new { cancelled = true }) });
                else callback?.Invoke(new Result { RawResult = JsonSerializer.Serialize(new { request = Guid.NewGuid().ToString("N"), to = to ?? new string[0] }) });
            });
        }
    }
}
