using UnityEngine;

/// <summary>
/// A social login that supplies friends' pictures to SocialProfileLoader.
/// </summary>
public interface IThirdPartLogin
{
    /// <summary>
    /// Null while the picture is not loaded yet; the caller asks again later.
    /// </summary>
    Sprite GetFriendPicture(string id);
}
