/*
 * Pulses a sprite's brightness by scaling white between roughly 0.7 and 1.0 while running, with
 * alpha held at 1. Play restarts the pulse from 1 heading upward, and Stop halts it and restores
 * white.
 */
using UnityEngine;

[XLua.LuaCallCSharp(XLua.GenFlag.No)]
public class SpriteWhiting : MonoBehaviour {
    private float speed = 2.5f;

    private float maxValue = 1.0f;

    private float minValue = 0.7f;
	// Use this for initialization
	void Start ()
    {

	}

    private bool add = true;

    private float value;

    /// <summary>
    /// Sets a fixed brightness without clearing run, so a running pulse overwrites it on the next
    /// Update.
    /// </summary>
    public void ChangeWhite(float brightness)
    {
        Color newcolor = this.normalColor * brightness;
        newcolor.a = 1;
        this.GetComponent<SpriteRenderer>().color = newcolor;
    }

    private Color normalColor = Color.white;

    public void Stop()
    {
        this.run = false;
        GetComponent<SpriteRenderer>().color = this.normalColor;
    }

    public void Play()
    {
        this.value = 1;
        this.run = true;
        this.add = true;

        fastTime = 0;
    }

    float fastTime = 0;

    private bool run = false;

    // Update is called once per frame
    void Update ()
    {
        if (!this.run)
        {
            return;
        }

        // Direction flips only after the value has crossed a bound, so at 60 fps and speed 2.5 it
        // overshoots by up to about 0.042, rising from 1 to 1.042 before heading down.
        if (this.value > maxValue)
        {
            this.add = false;
        }
        else if(this.value < minValue)
        {
            this.add = true;
        }

        fastTime -= Time.deltaTime;
        
        float valueDelta = this.add? Time.deltaTime * speed : -Time.deltaTime * speed;
        if(fastTime > 0)
        {
            valueDelta *= 4;
        }

        this.value = this.value + valueDelta;
        Color color = this.normalColor * this.value;
        color.a = 1;
        this.GetComponent<SpriteRenderer>().color = color;
    }
}
