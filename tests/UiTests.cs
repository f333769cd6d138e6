/*
 * Exercises UI components against a Lua environment through simulated frames and mouse input. Each
 * test begins with Lua, which resets game state, installs a new LuaEnv that defines a log function
 * appending its arguments to a calls table, registers events and adds an EventSystem. Helpers
 * build RectTransform objects, press and move the mouse one frame at a time, and read the logged
 * calls back with Calls. The tests cover menus that export children into a Lua table, a pooled
 * list view, a loading tip, localised and Persian text, pointer pass-through, enable and disable
 * listeners, and a polled profile picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XLua;
using Xunit;

public class UiTests
{
    /// <summary>
    /// Lua must come first in each test, because the later helpers and Calls use the environment it
    /// installs. The prefix makes log('a', 7) append "a 7" to calls.
    /// </summary>
    private static LuaEnv Lua(string code)
    {
        TestGame.Reset();
        GameEngine.m_luaEnv = new LuaEnv();
        GameEngine.m_luaEnv.DoString("calls = {} function log(...) calls[#calls + 1] = table.concat({...}, ' ') end\n" + code);
        GameEngine.RegistAllEvent();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        return GameEngine.m_luaEnv;
    }

    /// <summary>
    /// Joins the calls with '|' and splits them again. With no calls this yields one empty string
    /// rather than an empty array.
    /// </summary>
    private static string[] Calls() { return GameEngine.m_luaEnv.DoString("return table.concat(calls, '|')")[0].ToString().Split('|'); }

    private static GameObject UI(string name, GameObject parent, float x, float y, float w, float h, params Type[] types)
    {
        // RectTransform is listed first, so casting transform to RectTransform always holds;
        // position and size are relative to the parent's anchor.
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
        // Unity's object truthiness treats a null parent as false, which leaves the object at the
        // scene root.
        if (parent) go.transform.SetParent(parent.transform, false);
        ((RectTransform)go.transform).anchoredPosition = new Vector2(x, y);
        ((RectTransform)go.transform).sizeDelta = new Vector2(w, h);
        return go;
    }

    private static T Add<T>(GameObject go, Action<T> set) where T : Component { var c = go.AddComponent<T>(); set(c); return c; }

    /// <summary>
    /// One pointer change per frame gives the event system a distinct press, move or release to see
    /// on each Update.
    /// </summary>
    private static void Pointer(float x, float y, bool down) { Input.mousePosition = new Vector3(x, y); Input.SetKey(KeyCode.Mouse0, down); TestGame.Frames(1); }

    /// <summary>
    /// Pressing and releasing at the same point over two frames makes a click.
    /// </summary>
    private static void Click(float x, float y) { Pointer(x, y, true); Pointer(x, y, false); }

    /// <summary>
    /// Three frames: a press at the start point, a move while held, and a release at the end point.
    /// </summary>
    private static void Drag(float x, float y, float toX, float toY) { Pointer(x, y, true); Pointer(toX, toY, true); Pointer(toX, toY, false); }

    private static string Shown(GameObject go) { return go.GetComponent<Text>().text; }

    // A menu prefab under a canvas centred at (640, 360); created inactive so Awake sees the set fields, as in a scene.
    private static GameObject Menu(Action<GameObject> build)
    {
        // The menu is 400 by 400 at the canvas centre, so it covers screen x 440 to 840 and y 160
        // to 560.
        var canvas = UI("Canvas", null, 640, 360, 1280, 720);
        var menu = UI("Menu", canvas, 0, 0, 400, 400, typeof(Image));
        menu.SetActive(false);
        // luaTableName ties the menu to the Lua global table named Menu.
        Add<MenuBase>(menu, m => m.luaTableName = "Menu");
        build(menu);
        menu.SetActive(true);
        TestGame.Frames(1);
        return menu;
    }

    private static void Export(GameObject go, string name, string click = "", string toggle = "", string slider = "")
    {
        // A callback string names the Lua method, optionally followed by a comma and a parameter,
        // as in "OnOk,7".
        Add<MenuItemExport>(go, e => { e.exportName = name; e.clickCallback = click; e.toggleCallback = toggle; e.sliderCallback = slider; });
    }

    [Fact]
    public void MenuExportsItsChildrenAndCallsLuaFromItsWidgets()
    {
        var lua = Lua("Menu = {} function GetText(k) return 'text:' .. k end\n" +
                      "function Menu:OnOk(p) log('ok', p, tostring(self == Menu)) end function Menu:OnTick(p, v) log('tick', p, tostring(v)) end\n" +
                      "function Menu:OnVolume(v) log('volume', v) end function Menu:OnPick(v) log('pick', v) end function Menu:OnShown(p) log('shown', p) end");
        GameObject hidden = null, dropdown = null;
        var menu = Menu(m =>
        {
            var ok = UI("Ok", m, -100, 100, 80, 40, typeof(Image), typeof(Button));
            // Ok sits at (-100, 100) from the menu centre, which puts it at screen (540, 460), the
            // point clicked below.
            Export(ok, "okBtn", click: "OnOk,7");
            Add<MenuItemExport>(UI("Label", ok, 0, 0, 80, 40, typeof(Text)), e => { e.exportName = "label"; e.textKey = "ok"; });
            // Tick sits at screen (640, 460); a toggle callback receives its parameter and then
            // the toggle's new value.
            Export(UI("Tick", m, 0, 100, 80, 40, typeof(Image), typeof(Toggle)), "tick", toggle: "OnTick,music");
            Export(UI("Volume", m, 100, 100, 80, 40, typeof(Slider)), "volume", slider: "OnVolume");
            Export(dropdown = UI("Pick", m, 100, 0, 80, 40, typeof(Dropdown)), "pick");
            // Hidden is exported even though it is inactive, which the check of Menu.hidden.name
            // depends on.
            Export(hidden = UI("Hidden", m, 0, 0, 10, 10), "hidden");
            // An empty export name adds nothing, so Menu[''] stays nil.
            Export(UI("Unnamed", m, 0, 0, 10, 10), "");
            hidden.SetActive(false);
        });

        // root is the menu's own GameObject, and the exported label's text is "text:ok", which
        // GetText produced from its textKey "ok".
        Assert.Equal(new object[] { "Menu", "Hidden", "text:ok", true }, lua.DoString(
            "return Menu.root.name, Menu.hidden.name, Menu.label:GetComponent(typeof(CS.UnityEngine.UI.Text)).text, Menu[''] == nil"));
        Click(540, 460);
        // Clicking the toggle turns it on, which produces "tick music true".
        Click(640, 460);
        lua.DoString("Menu.volume:GetComponent(typeof(CS.UnityEngine.UI.Slider)).value = 0.5");
        // Setting the value directly sends no message, so ForSendLuaMsg is called by hand and
        // passes the value 2 to Menu:OnPick.
        dropdown.GetComponent<Dropdown>().value = 2;
        dropdown.GetComponent<MenuItemExport>().ForSendLuaMsg("OnPick");
        // Animation key events use the same "name,param" form; a name with no Lua function logs an
        // error that contains the name instead of calling anything.
        menu.GetComponent<MenuBase>().OnAniminKeyEvent("OnShown,intro");
        menu.GetComponent<MenuBase>().OnAniminKeyEvent("OnMissing");

        Assert.Equal(new[] { "ok 7 true", "tick music true", "volume 0.5", "pick 2", "shown intro" }, Calls());
        Assert.True(TestGame.Logged("找不到函数OnMissing"));
    }

    [Fact]
    public void MenuReportsDragsOfItsChildrenAndClicksOutsideIt()
    {
        Lua("Menu = {} function Menu:OnDragEventHappen(o, e, p) log(o.name, e, p) end function Menu:OnClickInOutSide() log('outside') end");
        Menu(m =>
        {
            // UIClickEvent on the menu reports clicks that land outside the menu's rect.
            m.AddComponent<UIClickEvent>();
            // The card at (0, -100), 80 by 80, is centred at screen (640, 260), where the drag
            // below starts.
            Add<DragableObject>(UI("Card", m, 0, -100, 80, 80, typeof(Image)), d => d.param = "card7");
        });

        Drag(640, 260, 700, 300);
        // (660, 380) lies inside the menu's 440–840 by 160–560 area and is not reported; (1000,
        // 100) lies outside and is.
        Click(660, 380);
        Click(1000, 100);

        // Each drag phase passes the object, the phase name and the card's param.
        Assert.Equal(new[] { "Card OnBeginDrag card7", "Card OnDrag card7", "Card OnEndDrag card7", "outside" }, Calls());
    }

    [Fact]
    public void MenuKeepsTheFirstOfARepeatedExportNameInEachInstance()
    {
        var lua = Lua("Menu = {}");
        var menu = Menu(m => { Export(UI("First", m, 0, 0, 10, 10), "item"); Export(UI("Second", m, 0, 0, 10, 10), "item"); });
        // The copy exports into the same Menu table when it wakes, so its own First replaces the
        // original's. Each instance logs the duplicate name once, which gives two log lines.
        var copy = UnityEngine.Object.Instantiate(menu);

        Assert.Same(copy.transform.Find("First").gameObject, lua.Global.Get<LuaTable>("Menu").Get<GameObject>("item"));
        Assert.Equal(2, TestGame.Log.Count(l => l.Contains("已经包含了导出名:item")));
    }

    // A vertical (or horizontal) list 200 wide and 300 high at (300, 300), its rows 100 high from a template whose exported "Name" text Lua fills.
    private static (ListView list, GameObject content) List(LuaEnv lua, int rowNum = 1, bool horizontal = false, params string[] templates)
    {
        // An empty object under this name; the test later counts the pooled rows under it.
        new GameObject("Global Pool");
        // The content starts with zero height, and the list sets its length from the item count
        // and sizes.
        var go = UI("List", null, 300, 300, 200, 300, typeof(Image), typeof(ScrollRect));
        var content = UI("Content", go, 0, 0, 200, 0);
        go.GetComponent<ScrollRect>().content = (RectTransform)content.transform;
        // The tip is a prefab whose Text child the list clones and fills when it has no items.
        var tip = UI("Tip", null, 0, 0, 100, 20);
        UI("Text", tip, 0, 0, 100, 20, typeof(Text));
        var list = Add<ListView>(go, l =>
        {
            l.layoutType = horizontal ? ListView.ListViewLayoutType.Horizontal : ListView.ListViewLayoutType.Vertical;
            l.listContainer = (RectTransform)content.transform;
            l.rowNum = rowNum;
            l.emptyTipTextPrefeb = (RectTransform)tip.transform;
        });
        var prefabs = new List<string>();
        // Without template names, one template called "row" is built.
        foreach (var name in templates.DefaultIfEmpty("row"))
        {
            var row = UI(name, null, 0, 0, 100, 100, typeof(Image));
            var label = UI("Name", row, 0, 0, 100, 100, typeof(Text));
            // Exporting the label lets Lua's item:Export(t) reach it as t.Name.
            row.AddComponent<ListviewItemExport>().ExportItems = new List<GameObject> { label };
            lua.Global.Set("tpl_" + name, row);
            prefabs.Add("{name='" + name + "', gameobject=tpl_" + name + "}");
        }
        lua.Global.Set("list", list);
        // Passes the Lua callback table List and one {name, gameobject} entry per template.
        lua.DoString("list:SetInitData(List, {" + string.Join(",", prefabs) + "})");
        return (list, content);
    }

    /// <summary>
    /// Each row's text is set to "row" plus its index when the row enters the view. Tags are "tag"
    /// plus the index at that moment.
    /// </summary>
    private const string ListLua = "function GetText(k) return 'text:' .. k end List = {}\n" +
        "function List.OnItemEnter(item) local t = {} item:Export(t) t.Name:GetComponent(typeof(CS.UnityEngine.UI.Text)).text = 'row' .. item.index log('enter', item.index) end\n" +
        "function List.OnItemLeave(item) log('leave', item.index) end function List.GetItemTag(item) return 'tag' .. item.index end\n";

    private static string[] Rows(GameObject content, bool horizontal = false)
    {
        // Lists active rows as "text@position", with the position cut to an int, sorted as
        // strings, so "row1@-100" comes before "row2@-200".
        return content.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf)
            .Select(t => Shown(t.Find("Name").gameObject) + "@" + (int)(horizontal ? ((RectTransform)t).anchoredPosition.x : ((RectTransform)t).anchoredPosition.y)).OrderBy(s => s).ToArray();
    }

    [Fact]
    public void ListViewShowsOnlyVisibleRowsAndReusesThemWhenScrolled()
    {
        var lua = Lua(ListLua);
        var (list, content) = List(lua);
        // With ten rows of 100 in a 300-high view, rows 0 to 3 are placed, and the content grows
        // to 10 × 100 = 1000.
        lua.DoString("list:FillContent(10)");
        var pooled = content.transform.Cast<Transform>().ToList();

        Assert.Equal(new[] { "row0@0", "row1@-100", "row2@-200", "row3@-300" }, Rows(content));
        Assert.Equal(1000, ((RectTransform)content.transform).sizeDelta.y);

        lua.DoString("calls = {}");
        // Dragging up by 150 shows content 150 to 450: row 0 (0 to 100) leaves and row 4 (400 to
        // 500) enters.
        Drag(300, 300, 300, 450);
        Assert.Equal(new[] { "leave 0", "enter 4" }, Calls());
        Assert.Equal(new[] { "row1@-100", "row2@-200", "row3@-300", "row4@-400" }, Rows(content));
        // All four shown rows are objects that were already in use, so scrolling created none.
        Assert.Equal(4, content.transform.Cast<Transform>().Count(t => pooled.Contains(t)));

        // Moving to item 9 shows rows 6 to 9. Updating item 9 runs its enter again, while item 0
        // is off screen and logs nothing.
        lua.DoString("list:MoveToItem(9) calls = {} list:UpdateItemContent(9) list:UpdateItemContent(0)");
        Assert.Equal(new[] { "row6@-600", "row7@-700", "row8@-800", "row9@-900" }, Rows(content));
        Assert.Equal(new[] { "enter 9" }, Calls());
        // Item 4 can be found by tag even though it is no longer shown; Lua numbers come back as
        // doubles.
        Assert.Equal(new object[] { 4.0, "tag5" }, lua.DoString("return list:GetItemByTag('tag4').index, list:GetItemByIndex(5).tag"));

        // With no items, the tip is cloned under the list and shows GetText of the key.
        lua.DoString("list:SetEmptyTipStrKey('nothing') list:FillContent(0)");
        Assert.Empty(Rows(content));
        Assert.Equal("text:nothing", Shown(list.transform.Find("Tip(Clone)/Text").gameObject));
        // The pool empties but for the template, which the list fills from again; destroyed, the list takes it along.
        lua.DoString("list:Clear(true) list:ClearPool()");
        Assert.Equal(1, GameObject.Find("Global Pool").transform.childCount);
        lua.DoString("list:FillContent(2)");
        Assert.Equal(new[] { "row0@0", "row1@-100" }, Rows(content));
        // Destroying the list takes effect at the end of the frame, after which the pool is empty.
        UnityEngine.Object.Destroy(list.gameObject);
        TestGame.Frames(1);
        Assert.Equal(0, GameObject.Find("Global Pool").transform.childCount);
    }

    [Fact]
    public void ListViewPutsRowNumItemsOnALineWithTheirLuaSizeAndPrefab()
    {
        var lua = Lua(ListLua + "function List.GetItemSize(item) return 150 end\n" +
                      "function List.GetItemPrefabName(item) return item.index % 2 == 0 and 'left' or 'right' end");
        // rowNum 2 puts two items on each line. Five items at 150 each give three lines, so the
        // content is 450 high, with columns of 100 centred at x -50 and 50.
        var (_, content) = List(lua, 2, false, "left", "right");
        lua.DoString("list:FillContent(5)");

        Assert.Equal(450, ((RectTransform)content.transform).sizeDelta.y);
        var rows = content.transform.Cast<Transform>().ToDictionary(t => Shown(t.Find("Name").gameObject),
            t => (t.name.Replace("(Clone)", ""), ((RectTransform)t).anchoredPosition));
        Assert.Equal(new[] { ("left", new Vector2(-50, 0)), ("right", new Vector2(50, 0)), ("left", new Vector2(-50, -150)), ("left", new Vector2(-50, -300)) },
            new[] { rows["row0"], rows["row1"], rows["row2"], rows["row4"] });

        // The same rows side by side, 200 wide in view: moved to, then refilled where they stand.
        var (_, line) = List(lua, 2, true, "left", "right");
        // Item n sits at 150 × floor(n / 2), so items 2 and 3 are at 150, items 4 and 5 at 300,
        // and items 6 and 7 at 450.
        var shown = new[] { "row2@150", "row3@150", "row4@300", "row5@300", "row6@450", "row7@450" };
        lua.DoString("list:FillContent(9) list:MoveToItem(4)");
        Assert.Equal(shown, Rows(line, true));
        lua.DoString("list:FillContent(9, false)");
        Assert.Equal(shown, Rows(line, true));
    }

    [Fact]
    public void ListViewInsertAndRemoveShiftTheFollowingRows()
    {
        var lua = Lua(ListLua);
        var (list, content) = List(lua);
        // The first row starts at the offset, and the spacing is added between rows, so item k
        // starts at -(5 + 110k).
        list.offset = 5;
        list.spacing = 10;
        // Reads item i's start and index, the start of the row tagged tag2, and the container
        // height.
        const string probe = "local a, b = list:GetItemByIndex(i), list:GetItemByTag('tag2') return a.startPos, a.index, b.startPos, list.listContainer.sizeDelta.y";
        // Rows 100 high and 10 apart from 5: as FillContent(4) places them; shown rows move, the last leaves the view.
        Assert.Equal(new object[] { -225.0, 2.0, -335.0, 445.0 }, lua.DoString("list:FillContent(3) list:Insert(1) i = 2 " + probe));
        // The inserted row reads row1 from its own enter. The former row 1 moved to -225 and keeps
        // the text it already had.
        Assert.Equal(new[] { "row0@-5", "row1@-115", "row1@-225" }, Rows(content));
        // After the removal, the former row 2 keeps tag2 and moves to index 2 at -225, and the
        // height becomes 5 + 3 × 110 = 335.
        Assert.Equal(new object[] { -5.0, 0.0, -225.0, 335.0 }, lua.DoString("calls = {} list:RemoveAt(0) i = 0 " + probe));
        Assert.Equal(new[] { "row1@-115", "row1@-5", "row2@-225" }, Rows(content));
        // Row 0 leaves, and index 2 enters the view at -225, where it gets the text row2.
        Assert.Equal(new[] { "leave 0", "enter 2" }, Calls());
        lua.DoString("list:Clear(true) list:ClearPool()");
        Assert.Equal(0, content.transform.childCount);
    }

    [Fact]
    public void PanelLoadingTipShowsItsTipAndHidesTheListedObjectsWhileLoading()
    {
        var lua = Lua("");
        var panel = UI("Panel", null, 0, 0, 100, 100);
        var other = UI("Other", panel, 0, 0, 10, 10);
        var tip = UI("Tip", null, 0, 0, 100, 100);
        UI("Text", tip, 0, 0, 100, 100, typeof(Text));
        tip.SetActive(false);
        lua.Global.Set("panel", Add<PanelLoadingTip>(panel, p => { p.tipPrefeb = tip; p.hideObjectList = new List<GameObject> { other }; }));

        // Beginning clones the tip under the panel, hides the listed objects and shows "Loading
        // ..." until SetText changes it.
        lua.DoString("panel:BeginLoading()");
        var shown = panel.transform.Find("Tip(Clone)");
        Assert.Equal((true, false, "Loading ..."), (shown.gameObject.activeSelf, other.activeSelf, Shown(shown.Find("Text").gameObject)));
        // Ending hides the tip and shows the listed objects again, and the tip keeps the last text
        // set.
        lua.DoString("panel:SetText('Saving') panel:EndLoading()");
        Assert.Equal((false, true, "Saving"), (shown.gameObject.activeSelf, other.activeSelf, Shown(shown.Find("Text").gameObject)));
    }

    [Fact]
    public void LocalizeTextTakesItsTextFromLuaThroughPersianTextWhereThereIsOne()
    {
        Lua("function GetText(k) return ({title = 'لا 12', name = 'Chef 12'})[k] end");
        var persian = UI("Persian", null, 0, 0, 200, 40, typeof(Text), typeof(PersianText));
        var plain = UI("Plain", null, 0, 0, 200, 40, typeof(Text));
        foreach (var (go, key) in new[] { (persian, "title"), (plain, "name") })
        {
            // Adding the component while the object is inactive lets textKey be set before the
            // component wakes.
            go.SetActive(false);
            Add<LocalizeText>(go, l => l.textKey = key);
            go.SetActive(true);
        }
        TestGame.Frames(1);

        // The text with a PersianText is shaped and reordered; the plain Text shows the Lua value
        // unchanged.
        Assert.Equal("١٢ \uFEFB", Shown(persian));
        Assert.Equal("Chef 12", Shown(plain));
    }

    [Fact]
    public void PersianTextWrapsAtTheRectWidthAndShapesEachLineRightToLeft()
    {
        Lua("");
        // 14 px letters are 7 px wide: 8 fit in 60 px.
        var go = UI("Label", null, 0, 0, 60, 40, typeof(Text), typeof(PersianText));
        go.SetTextEx("<b>سلام</b> کتاب");
        // At 60 px the two words are split onto two lines.
        Assert.Equal(" \u0645\uFEFC\uFEB3\n\u0628\uFE8E\uFE98\uFEDB", Shown(go));

        ((RectTransform)go.transform).sizeDelta = new Vector2(200, 40);
        // At 200 px both words fit on one line.
        Assert.Equal("\u0628\uFE8E\uFE98\uFEDB \u0645\uFEFC\uFEB3", Shown(go));
    }

    [Fact]
    public void FixPersianJoinsLettersAndKeepsLatinAndDigitRunsInReadingOrder()
    {
        // beh-fatha-seen-meem: initial, medial, final forms, the tashkeel dropped; digits become Hindu when asked.
        Assert.Equal("(12 ab) \uFEE2\uFEB4\uFE91", "بَسم (12 ab)".FixPersian(false));
        // A letter joining neither neighbour keeps its code point: the Persian kaf and yeh after alef stay themselves.
        Assert.Equal("\u06A9\uFE8E\uFB58 \u06CC\uFE8E\uFB7C", "چای پاک".FixPersian(false));
        Assert.Equal("\u0661\u0662 \uFEFC\uFEDF\nab", "للا 12\nab".FixPersian(true));
    }

    /// <summary>
    /// Records the order of the pointer and submit events that reach its object.
    /// </summary>
    private class Probe : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ISubmitHandler
    {
        public readonly List<string> Got = new List<string>();
        public void OnPointerDown(PointerEventData e) { Got.Add("down"); }
        public void OnPointerUp(PointerEventData e) { Got.Add("up"); }
        public void OnPointerClick(PointerEventData e) { Got.Add("click"); }
        public void OnSubmit(BaseEventData e) { Got.Add("submit"); }
    }

    [Fact]
    public void PassPointerEventPassesThePointerOnToTheObjectsBelow()
    {
        Lua("");
        var below = UI("Below", null, 500, 500, 100, 100, typeof(Image), typeof(Button)).AddComponent<Probe>();
        int presses = 0;
        below.GetComponent<Button>().onClick.AddListener(() => presses++);
        // Top covers exactly the same rect as Below and is created later, so it is hit first.
        var top = UI("Top", null, 500, 500, 100, 100, typeof(Image), typeof(PassPointerEvent)).AddComponent<Probe>();

        // (520, 480) lies inside both 100 by 100 rects centred at (500, 500).
        Click(520, 480);

        Assert.Equal(new[] { "down", "up", "click" }, top.Got);
        Assert.Equal(new[] { "down", "up", "click" }, below.Got);
        // The forwarded click presses the button below exactly once.
        Assert.Equal(1, presses);
    }

    [Fact]
    public void ActiveListenerCallsTheLuaFunctionsOnEnableAndDisable()
    {
        var lua = Lua("function bind(l) l:SetListener(function() log('on') end, function() log('off') end) end");
        var go = new GameObject("Panel");
        lua.Global.Get<LuaFunction>("bind").Call(go.AddComponent<ActiveListener>());

        // Nothing is logged when the listener is bound, only on the later disable and enable, in
        // that order.
        go.SetActive(false);
        go.SetActive(true);

        Assert.Equal(new[] { "off", "on" }, Calls());
    }

    private class Friends : IThirdPartLogin
    {
        public Sprite Picture;
        /// <summary>
        /// Returns a picture only for id "42" and only once Picture is set; in every other case it
        /// returns null.
        /// </summary>
        public Sprite GetFriendPicture(string id) { return id == "42" ? Picture : null; }
    }

    [Fact]
    public void SocialProfileLoaderShowsTheDefaultUntilThePolledPictureArrives()
    {
        Lua("");
        var loader = new GameObject("Avatar").AddComponent<SocialProfileLoader>();
        Sprite fallback = new Sprite(), picture = new Sprite();
        var friends = new Friends();
        // With an interval of 0.5, the picture is only looked up every half second.
        loader.SetLoader(friends, 0.5f);
        loader.SetSocialProfile(fallback, "42");
        // Eight frames of 0.25 s cover 2 s while no picture exists, so the fallback stays.
        TestGame.Frames(8, 0.25f);
        Assert.Same(fallback, loader.GetComponent<Image>().overrideSprite);

        friends.Picture = picture;
        TestGame.Frames(1, 0.25f);
        // The first 0.25 s frame after the picture appears comes before the next lookup; the
        // second frame reaches it, and the picture is shown.
        Assert.Same(fallback, loader.GetComponent<Image>().overrideSprite);
        TestGame.Frames(1, 0.25f);
        Assert.Same(picture, loader.GetComponent<Image>().overrideSprite);
    }
}
