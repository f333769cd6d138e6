using System;
using UnityEngine;
using XLua;

[LuaCallCSharp(XLua.GenFlag.No)]
public class ActiveListener : MonoBehaviour {
    LuaFunction actFun = null;
    LuaFunction inActFun = null;
    // Start is called before the first frame update
    void Start() {

    }

    private void OnEnable() {
        // Nothing is sent until SetListener has run, so an activation before registration goes
        // unreported.
        if(actFun != null) {
            actFun.Action(1);
        }
    }

    private void OnDisable() {
        if(inActFun != null) {
            inActFun.Action(1);
        }
    }

    // Update is called once per frame
    void Update() {

    }
    
    /// <summary>
    /// Replaces both callbacks; null silences that event.
    /// </summary>
    public void SetListener(LuaFunction act, LuaFunction inAct) {
        actFun = act;
        inActFun = inAct;
    }
}
