/*
 * Scales every direct child by a damped copy of TouchMgr._scale, 1 + (s - 1) * 0.6 in x and y with
 * z fixed at 1, so s = 2 gives 1.6 and s = 0.5 gives 0.7.
 */
using UnityEngine;
using XLua;

public class ScaleWithCamera : MonoBehaviour {

	// Use this for initialization
	void Start () {
		
	}

    public void UpdateAllChildScale()
    {
        lastScale = 0.0f;
    }

    float lastScale = 0.0f;
	// Update is called once per frame
	void Update () {
        if(lastScale != TouchMgr._scale)
        {

            lastScale = TouchMgr._scale;
            int childCount = this.gameObject.transform.childCount;
            lastScale = 1 + (lastScale - 1) * 0.6f;
            Vector3 scl = new Vector3(lastScale, lastScale, 1);
            for (int i = 0; i < childCount; i++)
            {
                this.gameObject.transform.GetChild(i).localScale = scl;
            }
        }
	}
}
