// Stand-in for the TalkingData game analytics SDK (TalkingDataGA, TDGAAccount): sessions, accounts and events are logged.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class TalkingDataGA
{
    public static void OnStart(string appId, string channelId) { Debug.Log("TalkingData: session of " + appId + " on channel " + channelId); }

    /// <summary>
    /// Only writes the event to the log; nothing reaches the analytics service.
    /// </summary>
    public static void OnEvent(string actionId, Dictionary<string, object> parameters)
    {
        Debug.Log("TalkingData: event " + actionId + " {" + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)) + "}");
    }
}

public class TDGAAccount
{
    private readonly string m_accountId;

    private TDGAAccount(string accountId) { m_accountId = accountId; }

    public static TDGAAccount SetAccount(string accountId)
    {
        Debug.Log("TalkingData: account " + accountId);
        return new TDGAAccount(accountId);
    }

    public void SetLevel(int level) { Debug.Log("TalkingData: account " + m_accountId + " level " + level); }
}
