/*
 * Sets draw order, transparency and facing for a scene object built from SpriteRenderer, Anima2D
 * SpriteMeshInstance and SkinnedMeshCombiner parts. The first time SetSortOrder or SetAlpha
 * reaches a part, its current sorting order or alpha is cached as that part's base. From then on
 * the object's value is applied to the base rather than to the part's live value, so repeated
 * changes don't pile up. SkinnedMeshCombiner parts receive the raw object value instead. SetRotate
 * and the animator lookup both use a child named "object".
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Anima2D;

[XLua.LuaCallCSharp(XLua.GenFlag.No)]
public class SceneObjectController : MonoBehaviour
{
    public int order = 0;
    public Animator animator = null;
    public float alpha = 1.0f;

    /// <summary>
    /// Keyed by each part's GetHashCode; entries are added or overwritten but never removed, so
    /// destroyed parts keep their entries.
    /// </summary>
    Dictionary<int, int> sortorderMap = new Dictionary<int, int>();
    Dictionary<int, float> alphaMap = new Dictionary<int, float>();

    void Awake()
    {
        Transform trans = transform.Find("object");
        if (trans)
        {
            animator = trans.GetComponent<Animator>();
        }
    }

    /// <summary>
    /// Overwrites the cached base, so the next applied SetSortOrder places this part at order plus
    /// the new base.
    /// </summary>
    public void UpdateChildSortOrder(UnityEngine.Object obj, int order)
    {
        var hashCode = obj.GetHashCode();

        if (sortorderMap.ContainsKey(hashCode))
        {
            sortorderMap[hashCode] = order;
        }
        else
        {
            sortorderMap.Add(hashCode, order);
        }
    }

    /// <summary>
    /// Acts only on obj itself, not its children, and passes order through without the clamp used
    /// by SetSortOrder.
    /// </summary>
    public void UpdateMeshCombinerSortOrder(GameObject obj, int order)
    {
        var mc = obj.GetComponent<SkinnedMeshCombiner>();
        if (!mc)
        {
            return;
        }

        mc.SortingOrder = order;
    }

    int GetOrder(UnityEngine.Object obj, int order)
    {
        var hashCode = obj.GetHashCode();

        if (!sortorderMap.ContainsKey(hashCode))
        {
            sortorderMap.Add(hashCode, order);
        }

        return sortorderMap[hashCode];
    }

    public void SetSortOrder(int newOrder, bool force = false)
    {
        // force reapplies an unchanged order, which also caches and offsets any parts added since
        // the last call.
        if (order == newOrder && !force)
        {
            return;
        }
        order = newOrder;

        SpriteRenderer[] spriteRenderers = gameObject.GetComponentsInChildren<SpriteRenderer>(true);
        SpriteMeshInstance[] spriteMeshInstances = gameObject.GetComponentsInChildren<SpriteMeshInstance>(true);
        SkinnedMeshCombiner[] skinnedMeshCombiners = gameObject.GetComponentsInChildren<SkinnedMeshCombiner>(true);

        // 通过计算原始值和新值的想加，能保持原件层级的相对关系
        foreach (SpriteRenderer sr in spriteRenderers)
        {
            // A part found at 3 has its base cached as 3: order 100 gives 103, and a later order
            // 200 gives 203 rather than 303; results are clamped to the 16-bit range of Unity
            // sorting orders.
            sr.sortingOrder = Mathf.Clamp(GetOrder(sr, sr.sortingOrder) + order, Int16.MinValue, Int16.MaxValue);
        }

        foreach (SpriteMeshInstance sr in spriteMeshInstances)
        {
            sr.sortingOrder = Mathf.Clamp(GetOrder(sr, sr.sortingOrder) + order, Int16.MinValue, Int16.MaxValue);
        }

        foreach (SkinnedMeshCombiner sr in skinnedMeshCombiners)
        {
            sr.SetSortOrder(Mathf.Clamp(order, Int16.MinValue, Int16.MaxValue));
        }
    }


    float GetAlpha(UnityEngine.Object obj, float alpha)
    {
        var hashCode = obj.GetHashCode();
        if (!alphaMap.ContainsKey(hashCode))
        {
            alphaMap.Add(hashCode, alpha);
        }

        return alphaMap[hashCode];
    }

    public void SetAlpha(float newAlpha)
    {
        if (alpha == newAlpha)
        {
            return;
        }

        alpha = newAlpha;

        SpriteRenderer[] spriteRenderers = gameObject.GetComponentsInChildren<SpriteRenderer>(true);
        SpriteMeshInstance[] spriteMeshInstances = gameObject.GetComponentsInChildren<SpriteMeshInstance>(true);
        SkinnedMeshCombiner[] skinnedMeshCombiners = gameObject.GetComponentsInChildren<SkinnedMeshCombiner>(true);

        foreach (SpriteRenderer sr in spriteRenderers)
        {
            var color = sr.color;
            // A part whose alpha was 0.5 when first seen shows 0.2 at alpha 0.4, and 0.5 again at
            // alpha 1.
            color.a = GetAlpha(sr, color.a) * alpha;
            sr.color = color;
        }

        foreach (SpriteMeshInstance sr in spriteMeshInstances)
        {
            var color = sr.color;
            color.a = GetAlpha(sr, color.a) * alpha;
            sr.color = color;
        }

        foreach (SkinnedMeshCombiner sr in skinnedMeshCombiners)
        {
            sr.SetAlpha(alpha);
        }
    }

    public void SetRotate(bool rotate)
    {
        if (transform.Find("object"))
        {
            transform.Find("object").localRotation = (rotate ? Quaternion.Euler(0,180,0) : Quaternion.identity);
        }
    }

    public void ForceUpdateMesh ()
    {
        // Unlike the sort and alpha passes, this lookup skips inactive children.
        var spriteMeshInstances = gameObject.GetComponentsInChildren<SpriteMeshInstance>();
        foreach (SpriteMeshInstance sr in spriteMeshInstances)
        {
            sr.UpdateCurrentMesh();
        }
    }
}
