/*
 * Plays legacy Animation clips on a customer and records the last clip name; unlike the chef
 * helper, Play switches clips directly, with no reset to the previous clip's first frame.
 */
using UnityEngine;
using System;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class AnimationHelperCustomer : MonoBehaviour {

    private Animation Ani;
    private string lastPlayedAnimName;

    void Awake()
    {
        this.Ani = GetComponent<Animation>();
    }

    void StopLastAnimation()
    {
        if (Ani[lastPlayedAnimName] != null)
        {
            Ani.Play(this.lastPlayedAnimName);
            Ani[lastPlayedAnimName].time = 0;
            Ani[lastPlayedAnimName].enabled = true;
            Ani.Sample();
            Ani[lastPlayedAnimName].enabled = false;
        }
    }

    public void Play( String clipName)
    {
        Ani.Play(clipName);
        this.lastPlayedAnimName = clipName;
    }
	
    /// <summary>
    /// Animation events arrive here and trigger nothing.
    /// </summary>
    public void OnAnimationPlayFinish(string param)
    {
        
    }
    
	
}
