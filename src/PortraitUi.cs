/*
 * Scales the UI for portrait mode by one content factor taken from EntityStripPortraitLayout,
 * while a node inside a DesktopSlideWindow (with desktop native windows enabled) stays at 1:1.
 * Font, Px and PxI convert landscape sizes by that factor. Static popups either fill their host at
 * scale 1 or get a uniform Control.Scale, with a logical size equal to the visual size divided by
 * the factor. Absolutely laid-out popup trees are instead walked once, multiplying positions,
 * sizes and label fonts.
 */
using Godot;

namespace BeldeVex.UI;

public static class PortraitUi
{
    private const string AbsoluteLayoutMeta = "ds_popup_abs_scaled";
    private const string LabelBaseFontMeta = "ds_base_font";

    public static float ContentScale => EntityStripPortraitLayout.ComputeLandscapeMatchScale();

    /// <summary>
    /// A factor at or barely above 1 counts as landscape, so float rounding near 1 does not switch
    /// on portrait layout.
    /// </summary>
    public static bool IsPortrait => ContentScale > 1.01f;

    public static bool IsDesktopSatellite(Node node) =>
        DesktopNativeWindows.Enabled
        && node != null
        && GodotObject.IsInstanceValid(node)
        && node.GetWindow() is DesktopSlideWindow;

    public static bool IsPortraitLayout(Node node) => !IsDesktopSatellite(node) && IsPortrait;

    /// <summary>
    /// Satellite windows always get 1, so portrait scaling never reaches a desktop slide window.
    /// </summary>
    public static float ContentScaleFor(Node node) => IsDesktopSatellite(node) ? 1f : ContentScale;

    /// <summary>Window content scale in portrait; other windows stay 1:1.</summary>
    public static float WindowContentScale => IsPortrait ? ContentScale : 1f;

    public static Vector2 WindowContentScaleVec => new(WindowContentScale, WindowContentScale);

    public static void EnsureParent(Node node, Node newParent)
    {
        if (!GodotObject.IsInstanceValid(node) || !GodotObject.IsInstanceValid(newParent))
            return;
        var curParent = node.GetParent();
        if (curParent == newParent)
            return;
        if (curParent != null)
            node.Reparent(newParent, false);
        else
            newParent.AddChild(node);
    }

    /// <summary>
    /// Rounds and clamps to at least 1. For example, 16 at scale 1.5 gives 24, and 0 still gives 1.
    /// </summary>
    public static int Font(int landscapeSize) => Mathf.Max(1, Mathf.RoundToInt(landscapeSize * ContentScale));

    /// <summary>
    /// Unlike Font and PxI, this returns the unrounded value with no minimum.
    /// </summary>
    public static float Px(float landscapeSize) => landscapeSize * ContentScale;

    public static int PxI(int landscapeSize) => Mathf.Max(1, Mathf.RoundToInt(landscapeSize * ContentScale));

    private static Theme? _windowTheme;

    public static Theme WindowTheme
    {
        get
        {
            // The theme is created once, but DefaultFontSize is recomputed on every get so it
            // follows the current scale.
            _windowTheme ??= new Theme();
            _windowTheme.DefaultFontSize = Font(16);
            return _windowTheme;
        }
    }

    /// <summary>Static popups: one uniform control scale; logical layout is the visual size divided by it.</summary>
    public static void ApplyWindowContentScale(Control panel, Vector2 visualSize)
    {
        // Degenerate visual sizes leave the panel untouched.
        if (visualSize.X <= 1f || visualSize.Y <= 1f)
            return;
        var k = WindowContentScale;
        // A zero pivot makes the scale grow from the top-left corner, matching the TopLeft anchors
        // below.
        panel.PivotOffset = Vector2.Zero;
        if (k <= 1.01f)
        {
            FillHost(panel);
            return;
        }
        // For example, visual 600x900 at k=1.5 gives logical 400x600, which the Scale of 1.5 draws
        // back at 600x900.
        var logical = visualSize / k;
        panel.Scale = new Vector2(k, k);
        panel.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        panel.Position = Vector2.Zero;
        panel.Size = logical;
        panel.CustomMinimumSize = Vector2.Zero;
    }

    /// <summary>Popups that fill their host at scale 1.</summary>
    public static void ApplyPopupWindowFill(Control panel)
    {
        panel.PivotOffset = Vector2.Zero;
        FillHost(panel);
    }

    public static float PopupScale(Node node)
    {
        if (node == null || !GodotObject.IsInstanceValid(node))
            return 1f;
        if (IsDesktopSatellite(node))
            return 1f;
        // Only a Window that is not the tree root counts as a popup, so nodes in the main viewport
        // get 1.
        if (!IsPopupViewport(node.GetViewport()))
            return 1f;
        return WindowContentScale;
    }

    public static bool IsPopupViewport(Viewport? viewport)
    {
        if (viewport is not Window window)
            return false;
        var tree = window.GetTree();
        return tree?.Root != null && window != tree.Root;
    }

    public static void ScalePopupAbsoluteLayout(Control root)
    {
        if (!GodotObject.IsInstanceValid(root) || WindowContentScale <= 1.01f)
            return;
        // The metadata flag stops repeated calls from compounding the scale on the same tree.
        if (root.HasMeta(AbsoluteLayoutMeta))
            return;
        root.SetMeta(AbsoluteLayoutMeta, true);
        var scale = WindowContentScale;
        ScaleAbsoluteControl(root, scale, isRoot: true);
    }

    private static void FillHost(Control panel)
    {
        panel.Scale = Vector2.One;
        panel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        panel.OffsetLeft = 0f;
        panel.OffsetTop = 0f;
        panel.OffsetRight = 0f;
        panel.OffsetBottom = 0f;
        panel.CustomMinimumSize = Vector2.Zero;
    }

    private static bool IsSelfSizingPopupControl(Control node) =>
        node is StandardButton or FormTextInput or FormComboInput or FormSelect or FormCheckBox or FormQuantitySlider;

    private static void ScaleAbsoluteControl(Control node, float scale, bool isRoot)
    {
        // The root keeps its position. Children are placed relative to their parent, so their
        // offsets are scaled.
        if (!isRoot)
            node.Position *= scale;
        // Self-sizing form controls are moved but not resized, and their subtrees are not visited.
        if (IsSelfSizingPopupControl(node))
            return;
        node.Size *= scale;
        if (node.CustomMinimumSize != Vector2.Zero)
            node.CustomMinimumSize *= scale;
        if (node is Label lbl)
            ScaleLabelFont(lbl);
        foreach (var child in node.GetChildren())
        {
            if (child is Control c)
                ScaleAbsoluteControl(c, scale, isRoot: false);
        }
    }

    private static void ScaleLabelFont(Label label)
    {
        int baseSize;
        if (label.HasMeta(LabelBaseFontMeta))
            baseSize = (int)label.GetMeta(LabelBaseFontMeta);
        else
        {
            // When no size override exists, the base falls back to 16. It is stored once, so later
            // calls scale from the original size rather than from an already scaled one.
            baseSize = label.HasThemeFontSizeOverride("font_size")
                ? label.GetThemeFontSize("font_size")
                : 16;
            label.SetMeta(LabelBaseFontMeta, baseSize);
        }
        label.AddThemeFontSizeOverride("font_size", Font(baseSize));
    }
}
