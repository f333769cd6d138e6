/*
 * Moves every child upward at 100 units per second and wraps it back to beginPosY once it reaches
 * hidePosY.
 */
using UnityEngine;

public class SpeedUpEffect : MonoBehaviour {

    public int beginPosY = -150;
    public int hidePosY = 20;

	void Start () {
        for (int i = 0; i < transform.childCount; ++i)
        {
            Transform trans = transform.GetChild(i);
            // Random start heights spread the children over the range. The integer Range excludes
            // hidePosY, so the defaults give -150 to 19.
            trans.localPosition = new Vector3(trans.localPosition.x, Random.Range(beginPosY, hidePosY), trans.localPosition.z);
        }
	}
	
	void Update () {

        for (int i = 0; i < transform.childCount; ++i)
        {
            Transform trans = transform.GetChild(i);
            trans.localPosition = new Vector3(trans.localPosition.x, trans.localPosition.y + (100 * Time.deltaTime), trans.localPosition.z);
            if (trans.localPosition.y >= hidePosY)
                trans.localPosition = new Vector3(trans.localPosition.x, beginPosY, trans.localPosition.z);
        }
	}
}
