/*
 * Plays legacy Animation clips on a chef and chains follow-up clips when a clip reports its end
 * through OnAnimationPlayFinish. Play first snaps the object to frame 0 of the previous clip and
 * then starts the new one. SetState chooses what follows a finished "selected" clip.
 */
using UnityEngine;
using System;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class AnimationHelperChef : MonoBehaviour {

    private Animation Ani;
    private string lastPlayedAnimName;
    private static int STATE_NORMAL = 0;
    private static int STATE_COOKING = 1;
    /// <summary>
    /// Starts at -1, which matches neither state, so a finished "selected" clip chains nothing
    /// until SetState sets 0 or 1.
    /// </summary>
    private int State = -1;
	
    void Awake()
    {
        this.Ani = GetComponent<Animation>();
    }

    void StopLastAnimation()
    {
        // Playing, rewinding, sampling once and then disabling applies the previous clip's
        // first-frame pose without leaving that clip running.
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
        StopLastAnimation();
        Ani.Play(clipName);
        this.lastPlayedAnimName = clipName;
    }

    public void SetState(int state)
    {
        this.State = state;
    }

    /// <summary>
    /// Branches on the finished clip that the animation event reports. Only "selected" and
    /// "make_food_before" chain to another clip.
    /// </summary>
    public void OnAnimationPlayFinish(string param)
    {
        if(param == "selected")
        {
            if(this.State == STATE_COOKING)
            {
                Play("make_food");
            }
            else if(this.State == STATE_NORMAL)
            {
                Play("idle");
            }
        }else if(param == "make_food")
        {
            
        }else if(param == "idle")
        {
            
        }else if(param == "make_food_before")
        {
            Play("make_food");
        }


    }

}
