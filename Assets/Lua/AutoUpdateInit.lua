-- The bootstrap script: checks for a hot update and prints each state the check reports, with its arguments.
local engine = CS.UnityEngine.GameObject.Find("GameEngine"):GetComponent(typeof(CS.GameEngine))
engine:BeginCheckVersion(function(...)
    print("check version:", ...)
end)
