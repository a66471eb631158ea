/*
 * Draws chat channel tabs as a row of toggle buttons, with a border strip under them and an arrow
 * over the current tab. EnsureChrome creates the border and the arrow once, from either _Ready or
 * the first AddTab. AddTab, SelectTab and ClearTabs keep the tab list, the unread flags and the
 * current index in step. After each change, RefreshTabs recolors the titles and LayoutTabs
 * recomputes every size from the bar's height. TabChanged fires only when the current index
 * actually changes.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Chat channel tabs (<c>%ChatTabs</c>): a row of tab buttons on <c>chat_tabs_btn.png</c> over the
/// <c>chat_top_border.png</c> seam, the current tab marked by <c>chat_active_tab_arrow.png</c>.
/// Sizes follow <see cref="ChatMetrics"/> scaled to the height the owner gives the bar.
/// </summary>
public partial class ChatTabBar : Control
{
    private static readonly Color TitleColor = new(0.78f, 0.74f, 0.64f);
    private static readonly Color CurrentTitleColor = new(0.93f, 0.9f, 0.82f);
    private static readonly Color UnreadTitleColor = new(1f, 0.8f, 0.38f);
    private const int TitleFontSize = 15;

    /// <summary>
    /// These two lists run in parallel: the same index is the same tab, and AddTab and ClearTabs
    /// always change both together.
    /// </summary>
    private readonly List<Button> _tabs = new();
    private readonly List<bool> _unread = new();
    private TextureRect _border = null!;
    private TextureRect _arrow = null!;
    /// <summary>
    /// -1 means no tab exists; the first AddTab sets it to 0 without raising TabChanged.
    /// </summary>
    private int _currentTab = -1;

    /// <summary>Raised with the new index when the current tab changes.</summary>
    public event Action<long>? TabChanged;

    public int CurrentTab
    {
        get => _currentTab;
        // The setter goes through SelectTab, so an out-of-range value is ignored.
        set => SelectTab(value);
    }

    public override void _Ready()
    {
        EnsureChrome();
        // Every size scales with the bar's height, so any resize needs a fresh layout.
        Resized += LayoutTabs;
        LayoutTabs();
    }

    public void AddTab(string title)
    {
        EnsureChrome();
        int index = _tabs.Count;
        var tab = new Button
        {
            Text = title,
            ToggleMode = true,
            ClipText = true,
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        // Each state gets its own StyleBoxTexture, so LayoutTabs can set the padding on each one.
        // Pressed uses the normal atlas, so the current tab is shown by its title color and the
        // arrow.
        tab.AddThemeStyleboxOverride("normal", CreateTabStyle(ChatTextures.TabNormalAtlas));
        tab.AddThemeStyleboxOverride("pressed", CreateTabStyle(ChatTextures.TabNormalAtlas));
        tab.AddThemeStyleboxOverride("hover", CreateTabStyle(ChatTextures.TabHoverAtlas));
        tab.AddThemeStyleboxOverride("hover_pressed", CreateTabStyle(ChatTextures.TabHoverAtlas));
        tab.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        // The closure captures the index the tab had when it was added. This holds because tabs
        // are removed only all together, by ClearTabs.
        tab.Pressed += () => ActivateTab(index);
        AddChild(tab);
        _tabs.Add(tab);
        _unread.Add(false);
        if (_currentTab < 0)
            _currentTab = 0;
        // The arrow is moved to the last child, so it draws over the tab that was just added.
        MoveChild(_arrow, -1);
        RefreshTabs();
        LayoutTabs();
    }

    public void SetTabTitle(int index, string title)
    {
        if (index < 0 || index >= _tabs.Count)
            return;
        _tabs[index].Text = title;
    }

    public void SetTabUnread(int index, bool unread)
    {
        // An unchanged flag returns early, so repeated unread updates cost no restyle.
        if (index < 0 || index >= _tabs.Count || _unread[index] == unread)
            return;
        _unread[index] = unread;
        RefreshTabs();
    }

    /// <summary>Selects a tab as a click on it does.</summary>
    public void ActivateTab(int index) => SelectTab(index);

    public void ClearTabs()
    {
        foreach (Button tab in _tabs)
        {
            // RemoveChild runs before QueueFree, so the old buttons leave the bar at once instead
            // of at the end of the frame.
            RemoveChild(tab);
            tab.QueueFree();
        }
        _tabs.Clear();
        _unread.Clear();
        _currentTab = -1;
        LayoutTabs();
    }

    private void SelectTab(int index)
    {
        if (index < 0 || index >= _tabs.Count)
            return;
        // Clicking the current toggle button unpresses it. RefreshTabs presses it again, but no
        // event is raised.
        bool changed = index != _currentTab;
        _currentTab = index;
        RefreshTabs();
        LayoutTabs();
        if (changed)
            TabChanged?.Invoke(index);
    }

    private void EnsureChrome()
    {
        // _border doubles as the flag that the chrome has been created.
        if (_border != null)
            return;
        _border = new TextureRect
        {
            Texture = ChatTextures.TopBorder,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_border);
        _arrow = new TextureRect
        {
            Texture = ChatTextures.TabActiveArrowAtlas,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        AddChild(_arrow);
    }

    private static StyleBoxTexture CreateTabStyle(Texture2D texture) =>
        new()
        {
            Texture = texture,
            TextureMarginLeft = ChatMetrics.TabTextureMarginLeft,
            TextureMarginTop = ChatMetrics.TabTextureMarginTop,
            TextureMarginRight = ChatMetrics.TabTextureMarginRight,
            TextureMarginBottom = ChatMetrics.TabTextureMarginBottom,
        };

    private void RefreshTabs()
    {
        for (int i = 0; i < _tabs.Count; i++)
        {
            Button tab = _tabs[i];
            tab.ButtonPressed = i == _currentTab;
            // The current tab's color wins over the unread color.
            Color color = i == _currentTab ? CurrentTitleColor : _unread[i] ? UnreadTitleColor : TitleColor;
            tab.AddThemeColorOverride("font_color", color);
            tab.AddThemeColorOverride("font_hover_color", color);
            tab.AddThemeColorOverride("font_pressed_color", color);
            tab.AddThemeColorOverride("font_hover_pressed_color", color);
        }
    }

    private void LayoutTabs()
    {
        if (_border == null)
            return;
        // The scale is the actual height over the design height, or 1 before the bar has a real
        // height. For example, a bar twice TabBarHeight doubles every size below.
        float scale = Size.Y > 1f ? Size.Y / ChatMetrics.TabBarHeight : 1f;
        float tabHeight = ChatMetrics.TabDisplayHeight * scale;
        float gap = ChatMetrics.TabGap * scale;
        // Keeps the tab's design aspect ratio at the display height.
        float tabWidth = ChatMetrics.TabDesignWidth * (ChatMetrics.TabDisplayHeight / ChatMetrics.TabDesignHeight) * scale;
        // Narrows the tabs so all of them and their gaps fit. For example, a width of 300, a gap
        // of 4 and 3 tabs cap each tab at (300 - 8) / 3 ≈ 97.3.
        if (_tabs.Count > 0 && Size.X > 1f)
            tabWidth = Mathf.Min(tabWidth, (Size.X - gap * (_tabs.Count - 1)) / _tabs.Count);
        int fontSize = Mathf.Max(1, Mathf.RoundToInt(TitleFontSize * scale));
        float padding = ChatMetrics.TabHorizontalPadding * scale;

        for (int i = 0; i < _tabs.Count; i++)
        {
            Button tab = _tabs[i];
            tab.Position = new Vector2(i * (tabWidth + gap), 0f);
            tab.Size = new Vector2(tabWidth, tabHeight);
            tab.AddThemeFontSizeOverride("font_size", fontSize);
            // Padding is set on each state's stylebox, so the text inset scales with the bar.
            foreach (string state in new[] { "normal", "pressed", "hover", "hover_pressed" })
            {
                if (tab.GetThemeStylebox(state) is StyleBox style)
                {
                    style.ContentMarginLeft = padding;
                    style.ContentMarginRight = padding;
                }
            }
        }

        // The border starts right under the tabs and spans the whole width.
        _border.Position = new Vector2(0f, tabHeight);
        _border.Size = new Vector2(Mathf.Max(0f, Size.X), ChatMetrics.TabBorderDisplayHeight * scale);

        _arrow.Visible = _currentTab >= 0 && _currentTab < _tabs.Count;
        if (!_arrow.Visible)
            return;
        // The arrow is sized in proportion to the tab width and centered on the current tab. It is
        // lowered into the tab by the overlap that ChatMetrics computes.
        float arrowWidth = tabWidth * (ChatMetrics.TabActiveArrowDesignWidth / ChatMetrics.TabDesignWidth);
        float arrowHeight = ChatMetrics.TabActiveArrowDesignHeight * (tabWidth / ChatMetrics.TabDesignWidth);
        Vector2 tabPosition = _tabs[_currentTab].Position;
        _arrow.Position = new Vector2(
            tabPosition.X + (tabWidth - arrowWidth) * 0.5f,
            tabHeight - ChatMetrics.ComputeTabArrowOverlapIntoTab(arrowHeight));
        _arrow.Size = new Vector2(arrowWidth, arrowHeight);
    }
}
