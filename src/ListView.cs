/*
 * Builds a virtual scrolling list in which only rows whose span overlaps the viewport own a
 * GameObject. Those objects are taken from per-prefab pools and returned when their rows scroll
 * out. SetInitData must run first: it registers prefab templates, caches the viewport size and
 * subscribes to the ScrollRect. FillContent, Insert and RemoveAt keep each row's start and end
 * coordinates and the content size in step, and every scroll event re-runs the visibility pass.
 * Lua drives the content: the table given to SetInitData may supply per-row size, tag, prefab name
 * and enter/leave hooks, each looked up by name on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using XLua;

//虚拟列表
[LuaCallCSharp]
public class ListView : MonoBehaviour
{
    /// <summary>
    /// Per-row record, where go is set only while the row is visible. On the vertical axis
    /// coordinates grow negative downward, so startPos is greater than endPos; on the horizontal
    /// axis endPos is the greater.
    /// </summary>
    [LuaCallCSharp]
    public class ListItem
    {
        public GameObject go;           //item预制物
        public string tag;              //标签
        public string prefabName;       //预制物名字
        public int index;               //索引
        public float startPos;          //开始坐标
        public float endPos;            //结束坐标

        public ListItem()
        {
            go = null;
            prefabName = string.Empty;
            tag = string.Empty;
            index = 0;
            startPos = 0f;
            endPos = 0f;
        }

        //将预制物上的预制列表进行导出
        public void Export(LuaTable luaTable)
        {
            // go must be set, meaning the row is visible, when this is called.
            var export = go.GetComponent<ListviewItemExport>();
            if(export == null) return;

            foreach (var expo in export.ExportItems)
            {
                // Each exported object is stored under its GameObject name, so two exports with
                // the same name leave only the later one in the table.
                luaTable.Set(expo.name, expo);
            }
        }
    }

    //预制物信息
    private class PrefabInfo
    {
        /// <summary>
        /// Length along the scroll axis, read from the template's rect in SetInitData; it is used
        /// when Lua gives no size.
        /// </summary>
        public float size;          //大小
        public GameObject model;    //预制物

        public PrefabInfo(float sz, GameObject go)
        {
            size = sz;
            model = go;
        }
    }

    //Item是竖向排列还是横向排列
    public enum ListViewLayoutType
    {
        Horizontal,
        Vertical,
    }

    //布局类型
    public ListViewLayoutType layoutType;
    /// <summary>
    /// Content rect that the ScrollRect moves; rows are parented to it, and its size along the
    /// scroll axis is set to totalSize.
    /// </summary>
    public RectTransform listContainer;                         //容器物体
    /// <summary>
    /// Rows per line across the scroll axis. FillContent gives this many items one shared startPos
    /// and OnItemEnter spreads them sideways. Must be at least 1, since it is used as a divisor.
    /// </summary>
    public int rowNum = 1;                                      //排列几行
    public float offset = 0;                                    //内容区域偏移值
    public float spacing = 0;                                   //每个item的间隔

    public string emptyString = "List is empty!";               //没有内容的时候提示
    public RectTransform emptyTipTextPrefeb;                    //没有内容时显示的预制物件
    private RectTransform emptyTipTextObject;                   //没有内容时显示的对象

    //保存viweport信息
    private Transform globalPool = null;                        //预制物的根节点
    private bool isVertical;                                    //是否垂直
    /// <summary>
    /// Name of the last prefab registered in SetInitData; rows use it when Lua returns no prefab
    /// name.
    /// </summary>
    private string defaultPrefabName = null;                    //默认的预制物名称

    //存储相关信息
    private Dictionary<string, PrefabInfo> prefabMap = new Dictionary<string, PrefabInfo>();            //保存预制物集合
    /// <summary>
    /// Inactive instances per prefab name, reused last-in first-out.
    /// </summary>
    private Dictionary<string, List<GameObject>> pools = new Dictionary<string, List<GameObject>>();    //预制物缓存池
    /// <summary>
    /// All rows in index order, including those off-screen.
    /// </summary>
    private List<ListItem> itemList = new List<ListItem>();                                             //保存所有item相关信息的集合

    /// <summary>
    /// Extent of the content along the scroll axis. FillContent uses it as a signed cursor before
    /// storing its absolute value.
    /// </summary>
    private float totalSize = 0;                                //item占用的总大小

    /// <summary>
    /// Viewport length along the scroll axis, read once in SetInitData.
    /// </summary>
    private float viewSize = 0;                                 //viewport的大小
    private float viewStartPos = 0;                             //可视开始
    private float viewEndPos = 0;                               //可视结束

    private LuaEnv luaEnv = null;                               //lua虚拟机引用
    private LuaTable m_luaTab = null;                           //lua对象

    //创建预制物
    private GameObject CreatePrefab(string prefabName)
    {
        //没有相应的缓存物
        if (!pools.ContainsKey(prefabName))
        {
            pools.Add(prefabName, new List<GameObject>());
        }
        // Reuses the most recently pooled instance if there is one; otherwise clones the
        // registered template, which throws KeyNotFoundException for an unregistered name.
        var stack = pools[prefabName];

        var count = stack.Count;
        GameObject go;
        //缓存池中没有
        if (count <= 0)
        {
            go = Instantiate(prefabMap[prefabName].model);
        }
        else
        {
            go = stack[count - 1];
            go.SetActive(true);
            pools[prefabName].RemoveAt(count - 1);
        }
        go.transform.SetParent(listContainer);
        return go;
    }

    //回收预制物
    private void DestroyItemGameObject(string prefabName, GameObject item)
    {
        if(!pools.ContainsKey(prefabName)) pools.Add(prefabName, new List<GameObject>());

        // Parked under the shared pool root and deactivated until CreatePrefab takes it again.
        item.transform.SetParent(globalPool);
        item.SetActive(false);
        pools[prefabName].Add(item);
    }

    //获取item的大小
    private float GetItemSize(ListItem item)
    {
        // Lua's GetItemSize wins unless it is missing or returns 0, in which case the template's
        // size is used.
        float size = CallLua<float>(item, "GetItemSize");
        if (size != 0) return size;

        return prefabMap[item.prefabName].size;
    }

    //获取标签
    private string GetItemTag(ListItem item)
    {
        string name = CallLua<string>(item, "GetItemTag");
        if (name != null) return name;

        return string.Empty;
    }

    //获取预制物名字
    private string GetItemPrefabName(ListItem item)
    {
        // A null from Lua, or no Lua function at all, falls back to defaultPrefabName.
        string name = CallLua<string>(item, "GetItemPrefabName");
        if (name != null) return name;

        return defaultPrefabName;
    }

    //进行lua函数调用
    private TResult CallLua<TResult>(ListItem item, string luaFunction)
    {
        // The function is looked up by name on each call and receives only the ListItem. A missing
        // table or function yields default(TResult): 0 for float, null for string.
        if (m_luaTab != null)
        {
            var func = m_luaTab.Get<string, LuaFunction>(luaFunction);
            if (func != null) return func.Func<ListItem, TResult>(item);
        }
        return default(TResult);
    }

    private void SetContainerSize(float size)
    {
        // Only the scroll-axis dimension changes; the other one keeps the current rect size.
        listContainer.sizeDelta = isVertical ? new Vector3(listContainer.rect.width, size) : new Vector3(size, listContainer.rect.height);
    }

    private float GetContainerSize()
    {
        return isVertical ? listContainer.rect.height : listContainer.rect.width;
    }

    private void SetContainerPos(float pos)
    {
        listContainer.anchoredPosition = isVertical ? new Vector2(0, pos) : new Vector2(pos, 0);
    }

    private float GetContainerPos()
    {
        // The horizontal value is negated so both axes return a number that grows as content
        // scrolls forward: y rises when scrolling down, and x falls when scrolling right.
        return isVertical ? listContainer.anchoredPosition.y : -listContainer.anchoredPosition.x;
    }

    //将viewport的数据转为统一数据
    private void SetViewRect(float viewStart)
    {
        // Converts a scroll distance into row coordinates. With viewSize 300 and a scroll of 100,
        // the vertical view runs from -100 to -400 and the horizontal view from 100 to 400.
        viewStartPos = isVertical ? -viewStart : viewStart;
        viewEndPos = isVertical ? viewStartPos - viewSize : viewStartPos + viewSize;
    }

    //判断item是否可见
    private bool ItemVisible(ListItem item)
    {
        if(isVertical)
        {
            // Hidden when the row ends above the view's top or starts below its bottom. With a
            // view of -100..-400, a row -10..-110 is shown, while a row -420..-520 is not.
            if (item.endPos > viewStartPos || item.startPos < viewEndPos) return false;
        }
        if (!isVertical)
        {
            if (item.endPos < viewStartPos || item.startPos > viewEndPos) return false;
        }
        return true;
    }

    //显示item
    private bool ShowItem(ListItem item)
    {
        // Entering a row that is already shown only repositions it, and leaving a row with no
        // GameObject does nothing, so this can run on every row on every scroll.
        if (ItemVisible(item))
        {
            OnItemEnter(item);
            return true;
        }
        OnItemLeave(item);
        return false;
    }

    //初始化
    public void SetInitData(LuaTable luaTab, LuaTable prefabNames)
    {
        // A scene object named "Global Pool" must exist; its transform holds all pooled instances.
        globalPool = GameObject.Find("Global Pool").transform;
        isVertical = layoutType == ListViewLayoutType.Vertical;
        viewSize = isVertical ? GetComponent<RectTransform>().rect.height : GetComponent<RectTransform>().rect.width;	//将viewport的高度作为可视高度

        // Each entry needs a name field and a gameobject field. Names must be unique, since
        // Dictionary.Add throws on a repeat.
        prefabNames.ForEach<int, LuaTable>((int key, LuaTable prefab) => {
            string prefabname = prefab.Get<string, string>("name");
            GameObject go = prefab.Get<string, GameObject>("gameobject");
            Rect prefabSize = go.GetComponent<RectTransform>().rect;
            prefabMap.Add(prefabname, new PrefabInfo((isVertical ? prefabSize.height : prefabSize.width), go));
            defaultPrefabName = prefabname;
            // The template goes into its own pool, so the first row of that prefab uses the
            // template itself and later rows clone it.
            DestroyItemGameObject(prefabname, go);
        });

        luaEnv = GameEngine.GetLuaEnv();
        m_luaTab = luaTab;

        var scroll = gameObject.GetComponent<ScrollRect>();
        if (scroll != null)
        {
            scroll.vertical = isVertical;
            scroll.horizontal = !isVertical;
            scroll.onValueChanged.AddListener(OnValueChanged);
        }
    }

    //删除某一个下标
    public void RemoveAt(int index)
    {
        // Out-of-range indexes are ignored.
        if (index >= itemList.Count || index < 0) return;
        OnItemLeave(itemList[index]);
        // The freed length counts the spacing after the row, matching what Insert and FillContent
        // add. Vertical example: removing a row -115..-215 with spacing 5 frees 105, so the next
        // row -220..-320 moves to -115..-215.
        var prevLen = Mathf.Abs(itemList[index].endPos - itemList[index].startPos) + spacing;
        //删除之后所有的大小差值
        totalSize -= prevLen;
        SetContainerSize(totalSize);

        //item之后的坐标都要加上差值
        for (int i = index + 1; i < itemList.Count; ++i)
        {
            ListItem item = itemList[i];
            item.index--;
            item.startPos = isVertical ? item.startPos + prevLen : item.startPos - prevLen;
            item.endPos = isVertical ? item.endPos + prevLen : item.endPos - prevLen;
            ShowItem(item);
        }
        // Removed last, after the later rows were shifted and renumbered to their post-removal
        // indexes.
        itemList.RemoveAt(index);
    }

    //插入到某一个下标处
    public void Insert(int index)
    {
        // An index equal to Count appends; anything beyond that is ignored.
        if (index > itemList.Count || index < 0) return;

        ListItem item = new ListItem();
        // index is set first so Lua's prefab-name, tag and size callbacks can see which row they
        // are for.
        item.index = index;
        item.prefabName = GetItemPrefabName(item);    //获取预制物名字
        item.tag = GetItemTag(item);            //获取tag
        // The first row starts at offset, negated on the vertical axis; others start a spacing
        // after the previous row ends.
        item.startPos = index == 0 ? (isVertical ? -offset : offset) : itemList[index - 1].endPos + (isVertical ? -spacing : spacing);
        var currentLen = GetItemSize(item);    //计算这个item的大小
        item.endPos = isVertical ? item.startPos - currentLen : item.startPos + currentLen;             //这个item的结束坐标为开始坐标向后移动这个item的大小
        // Inserted length includes spacing, as RemoveAt and FillContent count it.
        currentLen += spacing;

        itemList.Insert(index, item);
        ShowItem(item);
        //重置content容器大小
        totalSize += currentLen;
        SetContainerSize(totalSize);

        //后续item的startPos要依次向后移动
        for (int i = index + 1; i < itemList.Count; ++i)
        {
            item = itemList[i];
            item.index++;
            item.startPos = isVertical ? item.startPos - currentLen : item.startPos + currentLen;
            item.endPos = isVertical ? item.endPos - currentLen : item.endPos + currentLen;
            ShowItem(item);
        }
    }

    //设置空文本显示
    public void SetEmptyTipStrKey(string key)
    {
        // The key is stored for a tip created later; if the tip already exists, its child named
        // Text is updated at once.
        emptyString = key;

        if (emptyTipTextObject)
        {
            emptyTipTextObject.Find("Text").gameObject.SetTextEx(GameEngine.GetText(emptyString));
        }
    }

    //填充内容到content
    public void FillContent(int listLength, bool clearPosition = true)
    {
        int currentNum = itemList.Count;
        // Running cursor in signed row coordinates, starting at the offset; for example, offset 10
        // starts it at -10 vertically.
        totalSize = isVertical ? -offset : offset;
        //遍历列表
        for (int i = 0; i < listLength; ++i)
        {
            ListItem item;
            //之前有item(并且item之前存在一个GameObject)
            if (i < currentNum)
            {
                item = itemList[i];
                // Existing instances go straight back to the pool without the Lua OnItemLeave
                // hook. The visibility pass below creates fresh instances and calls OnItemEnter on
                // them.
                if (item.go)
                {
                    DestroyItemGameObject(item.prefabName, item.go);
                    item.go = null;
                }
            }
            //之前不存在则新建一个并且添加到列表中
            else
            {
                item = new ListItem();
                itemList.Add(item);
            }

            item.index = i;
            item.prefabName = GetItemPrefabName(item);
            item.tag = GetItemTag(item);
            // Items in the same line share startPos; the cursor moves only after the last item of
            // a line.
            item.startPos = totalSize;
            var currentLen = GetItemSize(item);
            item.endPos = isVertical ? totalSize - currentLen : totalSize + currentLen;

            // With rowNum 3, items 0-2 share a line and the cursor advances after item 2. With 7
            // items, item 6 ends a partial line and also advances it.
            var last = (i + 1) % rowNum == 0;
            if (rowNum == 1) last = true;
            if (i == (listLength - 1) && ((i + 1) % rowNum) != 0) last = true;

            if (last)
            {
                totalSize += isVertical ? -(currentLen + spacing) : currentLen + spacing;
            }
        }

        //清除item
        for (int i = currentNum - 1; i >= listLength; --i)
        {
            var item = itemList[i];
            OnItemLeave(item);
            itemList.RemoveAt(i);
        }

        // Example with offset 10, rowNum 1 and two rows of 100 with spacing 5: the cursor goes
        // -10, -115, -220, so the content size is 220, including the leading offset and one
        // trailing spacing.
        totalSize = Mathf.Abs(totalSize);
        SetContainerSize(totalSize);    //设置容器大小

        float pos = 0;

        if (!clearPosition)//如果不需要清除坐标值则该位置不变
        {
            pos = GetContainerPos();
            // Keeps the old scroll position clamped to the new content. Vertically, totalSize 220
            // and viewSize 300 give max(0, min(pos, -80)) = 0. Horizontally, the anchored x is
            // clamped between -(totalSize - viewSize) and 0.
            pos = isVertical ? Mathf.Max(0, Mathf.Min(pos, totalSize - viewSize)) : Mathf.Max(-totalSize + viewSize, Mathf.Min(-pos, 0));
        }

        SetContainerPos(pos);
        // ShowContentAt takes the forward scroll distance, which horizontally is the negated
        // anchored x.
        ShowContentAt(isVertical ? pos : -pos);

        // The tip is created once, on the first empty fill, and afterwards only shown or hidden.
        // Its text is set at creation and by SetEmptyTipStrKey.
        if (emptyTipTextPrefeb)
        {
            if (listLength == 0)
            {
                if (emptyTipTextObject == null)
                {
                    emptyTipTextObject = Instantiate(emptyTipTextPrefeb);
                    emptyTipTextObject.transform.SetParent(transform, false);
                    emptyTipTextObject.Find("Text").gameObject.SetTextEx(GameEngine.GetText(emptyString));
                }
                emptyTipTextObject.gameObject.SetActive(true);
            }
            else if (emptyTipTextObject != null)
            {
                emptyTipTextObject.gameObject.SetActive(false);
            }
        }
    }

    //进入item
    private void OnItemEnter(ListItem item)
    {
        // A row already shown is only moved to its position; Lua enters new rows.
        bool shown = item.go != null;
        if (!shown) item.go = CreatePrefab(item.prefabName);
        var prefabSize = item.go.GetComponent<RectTransform>().rect;
        var rectSize = isVertical ? prefabSize.width : prefabSize.height;
        // Centres a line's items across the scroll axis. With rowNum 3, cross size 100 and spacing
        // 10, columns get 110, 0 and -110; vertically x is the negation, so the columns sit at
        // -110, 0 and 110.
        var moveWidth = (((rowNum - 1) / 2.0f) - (item.index % rowNum)) * (rectSize + spacing);
        Vector3 pos = isVertical ? new Vector2(-moveWidth, item.startPos) : new Vector2(item.startPos, moveWidth);
        var rect = item.go.GetComponent<RectTransform>();
        rect.anchoredPosition = pos;
        rect.localScale = Vector3.one;
        item.go.SetActive(true);
        // Lua's OnItemEnter runs only when the row gets a new instance; UpdateItemContent calls it
        // again to refresh a shown row.
        if (!shown) CallLua<int>(item, "OnItemEnter");
    }

    //离开item
    private void OnItemLeave(ListItem item)
    {
        if (item.go == null) return;

        // The Lua leave hook runs while item.go still refers to the instance, before that instance
        // returns to the pool.
        CallLua<int>(item, "OnItemLeave");
        DestroyItemGameObject(item.prefabName, item.go);
        item.go = null;
    }

    //显示在某个坐标值处的item
    private void ShowContentAt(float pos)
    {
        SetViewRect(pos);
        for (int i = 0; i < itemList.Count; ++i)
        {
            var item = itemList[i];
            ShowItem(item);
        }
    }

    //滚动情况发生变化
    private void OnValueChanged(Vector2 vec2)
    {
        // The scroll vector is ignored; the container's own position is read instead.
        ShowContentAt(GetContainerPos());
    }

    //清除content
    public void Clear(bool destroyPool)
    {
        // Instances return to the pool without the Lua OnItemLeave hook.
        for (int i = 0; i < itemList.Count; ++i)
        {
            ListItem item = itemList[i];
            if (item.go != null)
            {
                DestroyItemGameObject(item.prefabName, item.go);
                item.go = null;
            }
        }
        itemList.Clear();
        totalSize = 0;
        SetContainerSize(0);
        if (destroyPool) ClearPool();
    }

    public void ClearPool()
    {
        foreach (var pool in pools)
        {
            foreach (var gameObject in pool.Value)
            {
                // The template stays: CreatePrefab clones it when the pool is empty.
                if (gameObject != prefabMap[pool.Key].model) GameObject.Destroy(gameObject);
            }
            pool.Value.Clear();
        }
        pools.Clear();
    }

    private void OnDestroy()
    {
        // Pooled objects and the templates are destroyed here; rows still showing belong to the
        // container's children.
        ClearPool();
        foreach (var prefab in prefabMap.Values) GameObject.Destroy(prefab.model);
    }

    //更新item
    public void UpdateItemContent(int index)
    {
        // Rows without an instance are skipped; they receive OnItemEnter when they scroll into
        // view.
        if (index >= 0 && index < itemList.Count && itemList[index].go)
        {
            CallLua<int>(itemList[index], "OnItemEnter");
        }
    }

    //根据下标获取对应的item
    public ListItem GetItemByIndex(int index)
    {
        // No range check is made here, so an invalid index throws ArgumentOutOfRangeException from
        // the list.
        return itemList[index];
    }

    //根据标签获取对应的item
    public ListItem GetItemByTag(string tag)
    {
        for (int i = 0; i < itemList.Count; ++i)
        {
            // Returns the first match in index order. Rows whose Lua tag was null carry an empty
            // string, so they match an empty tag.
            if (itemList[i] != null && itemList[i].tag == tag)
            {
                return itemList[i];
            }
        }
        return null;
    }

    //根据下标获取这个item在当前视图上的坐标
    private float GetItemViewPosition(int index)
    {
        // Returns a container position: anchored y vertically, anchored x horizontally. An empty
        // list gives 0, and an out-of-range index is clamped to the first or last row.
        if (itemList.Count <= 0) return 0;

        index = Mathf.Clamp(index, 0, itemList.Count - 1);
        float pos;
        if (isVertical)
        {
            float viewEnd = totalSize - viewSize;
            // Clamped so the view never scrolls past the content's end; content shorter than the
            // view stays at 0.
            if (viewEnd < 0) viewEnd = 0;
            // With start -330, totalSize 1000 and viewSize 300, -startPos is 330, which lies
            // inside 0..700, so the result is 330.
            pos = Mathf.Clamp(-itemList[index].startPos, 0, viewEnd);
        }
        else
        {
            // Horizontal scrolling moves content left, so the anchored x is the negated start,
            // clamped between -(totalSize - viewSize) and 0.
            pos = -itemList[index].startPos;
            float viewEnd = -totalSize + viewSize;
            if (viewEnd > 0) viewEnd = 0;
            pos = Mathf.Clamp(pos, viewEnd, 0);
        }
        return pos;
    }

    //跳转到某一个下标处
    public void MoveToItem(int index)
    {
        // Flushes pending canvas layout before the position is computed.
        Canvas.ForceUpdateCanvases();
        var pos = GetItemViewPosition(index);

        // Steps back by the offset so the gap before the row stays in view; for row 0 (start -10
        // with offset 10) the result is 0.
        pos += isVertical ? -offset : offset;
        ShowContentAt(isVertical ? pos : -pos);
        SetContainerPos(pos);
    }
}
