// Stand-in for Firebase (Firebase, Firebase.Analytics): dependencies are available; analytics settings and events are logged.
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase
{
    public enum DependencyStatus { Available, UnavailableOther }

    public sealed class FirebaseApp
    {
        /// <summary>
        /// This always completes at once with Available, whereas the real call checks for Google
        /// Play services on Android and may try to fix them.
        /// </summary>
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() { return Task.FromResult(DependencyStatus.Available); }
    }
}

namespace Firebase.Analytics
{
    public class Parameter
    {
        internal readonly string m_text;

        public Parameter(string parameterName, string parameterValue) { m_text = parameterName + "=" + parameterValue; }
        public Parameter(string parameterName, long parameterValue) { m_text = parameterName + "=" + parameterValue; }
        public Parameter(string parameterName, double parameterValue) { m_text = parameterName + "=" + parameterValue.ToString(CultureInfo.InvariantCulture); }
    }

    public static class FirebaseAnalytics
    {
        public const string EventLevelUp = "level_up";
        public const string EventLogin = "login";
        public const string ParameterLevel = "level";
        public const string UserPropertySignUpMethod = "sign_up_method";
        private static bool s_enabled = true;

        public static void SetAnalyticsCollectionEnabled(bool enabled) { s_enabled = enabled; }
        public static void SetUserProperty(string name, string property) { Log("user property " + name + "=" + property); }
        public static void SetUserId(string userId) { Log("user id " + userId); }
        public static void SetMinimumSessionDuration(TimeSpan timeSpan) { Log("minimum session " + timeSpan); }
        public static void SetSessionTimeoutDuration(TimeSpan timeSpan) { Log("session timeout " + timeSpan); }

        public static void LogEvent(string name, string parameterName, long parameterValue) { LogEvent(name, new Parameter(parameterName, parameterValue)); }

        public static void LogEvent(string name, params Parameter[] parameters)
        {
            Log("event " + name + " {" + string.Join(", ", parameters.Select(p => p.m_text)) + "}");
        }

        private static void Log(string text)
        {
            // Disabling collection here only stops the logging; no event is sent in either case.
            if (s_enabled) Debug.Log("Firebase Analytics: " + text);
        }
    }
}
