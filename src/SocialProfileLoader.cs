/*
 * Sets an Image's overrideSprite to a social profile picture fetched through the loader. A default
 * sprite is shown until the picture is available, and Update polls for it.
 */
using UnityEngine;
using UnityEngine.UI;
using XLua;

[RequireComponent(typeof(Image))]
[LuaCallCSharp]
public class SocialProfileLoader : MonoBehaviour
{
    private bool m_setted = false;
    private float m_refreshTime = 0.5f;
    private float m_timetick = 0;
    /// <summary>
    /// Static, so SetLoader on any instance replaces the loader for every instance; it must be set
    /// before SetSocialProfile receives a non-empty id.
    /// </summary>
    private static IThirdPartLogin m_loader;

    private string m_socialId;

    // Use this for initialization
    void Start()
    {
    }

    public void SetLoader(IThirdPartLogin loader, float refreshTime = 0.5f)
    {
        m_refreshTime = refreshTime;
        m_loader = loader;
        Debug.Log("============ loader:" + m_loader);
    }

    public void SetSocialProfile(Sprite defaultSprite, string socialId)
    {
        m_socialId = socialId;

        if (string.IsNullOrEmpty(m_socialId))
        {
            // An empty id means there is no picture to fetch, so polling is switched off.
            m_setted = true;
            GetComponent<Image>().overrideSprite = defaultSprite;
        }
        else
        {
            Sprite socialPic = m_loader.GetFriendPicture(socialId);
            if (socialPic != null)
            {
                GetComponent<Image>().overrideSprite = socialPic;
                m_setted = true;
            }
            else
            {
                GetComponent<Image>().overrideSprite = defaultSprite;
                m_setted = false;
            }


            // Resetting the tick makes the first retry wait a full refresh interval, e.g. 0.5 s
            // after this call with the default.
            m_timetick = 0;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if(m_setted)
        {
            return;
        }

        m_timetick += Time.deltaTime;
        if (m_timetick >= m_refreshTime)
        {
            m_timetick = 0;
            Sprite socialPic = m_loader.GetFriendPicture(m_socialId);
            if (socialPic != null)
            {
                GetComponent<Image>().overrideSprite = socialPic;
                m_setted = true;
            }
        }
    }
}
