/*
 * Footer control that draws a rewards background over its whole area and a separator strip along
 * its top edge. Goal text sits below in a padded, word-wrapped RichTextLabel, placed under an
 * empty spacer as tall as the separator. The caller sets the width with ApplyTextWidth, fills
 * GoalBody, then calls FinalizeTextHeight to size the label to its wrapped content; ResetLayout
 * clears both. Redraws are queued on resize and after each sizing change, because _Draw depends on
 * Size.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Footer panel for open_quest: mission rewards background, separator strip, padded goal text.
/// </summary>
public sealed partial class QuestDetailGoalFooter : VBoxContainer
{
    private const string RewardsBgTexturePath = "res://assets/ui/quests/open_quest_rewards_bg.png";
    private const string SeparatorTexturePath = "res://assets/ui/quests/open_quest_seperator.png";
    private const float SeparatorHeightPx = 13f;
    private const float ContentPaddingPx = 8f;

    public RichTextLabel GoalBody { get; }

    private Texture2D _rewardsBg = GD.Load<Texture2D>(RewardsBgTexturePath);
    private Texture2D _separator = GD.Load<Texture2D>(SeparatorTexturePath);
    private float _textWidth;

    public QuestDetailGoalFooter(int bodyFontSize)
    {
        // VBox must not space separator/content.
        AddThemeConstantOverride("separation", 0);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ShrinkEnd;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;

        // This empty spacer reserves the strip where _Draw paints the separator, so the text
        // starts below it.
        AddChild(new Control
        {
            CustomMinimumSize = new Vector2(0, SeparatorHeightPx),
            MouseFilter = MouseFilterEnum.Ignore
        });

        var pad = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pad.AddThemeConstantOverride("margin_left", (int)ContentPaddingPx);
        pad.AddThemeConstantOverride("margin_right", (int)ContentPaddingPx);
        pad.AddThemeConstantOverride("margin_top", (int)ContentPaddingPx);
        pad.AddThemeConstantOverride("margin_bottom", (int)ContentPaddingPx);
        AddChild(pad);

        GoalBody = new RichTextLabel
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            BbcodeEnabled = true,
            ScrollActive = false,
            FitContent = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore
        };
        GoalBody.AddThemeFontSizeOverride("normal_font_size", bodyFontSize);
        pad.AddChild(GoalBody);

        Resized += OnResized;
    }

    public void SetBodyFontSize(int bodyFontSize) =>
        GoalBody.AddThemeFontSizeOverride("normal_font_size", bodyFontSize);

    /// <summary>Width = quest dialog content width.</summary>
    public void ApplyTextWidth(float width)
    {
        // The width is clamped to at least 1, so the guard in FinalizeTextHeight only passes after
        // this call. For example, a width of 0 is stored as 1.
        _textWidth = Mathf.Max(1f, width);
        GoalBody.CustomMinimumSize = new Vector2(_textWidth, 0);
    }

    /// <summary>Size label height from wrapped BBCode.</summary>
    public void FinalizeTextHeight()
    {
        // Before ApplyTextWidth, or after ResetLayout, the label is left unsized.
        if (_textWidth <= 0)
            return;

        // FitContent is off, so the height is not automatic. It is read from the text already
        // wrapped at _textWidth and then pinned as the minimum size.
        var contentH = GoalBody.GetContentHeight();
        GoalBody.CustomMinimumSize = new Vector2(_textWidth, contentH);
        QueueRedraw();
    }

    public void ResetLayout()
    {
        _textWidth = 0;
        GoalBody.CustomMinimumSize = Vector2.Zero;
        QueueRedraw();
    }

    private void OnResized() => QueueRedraw();

    public override void _Draw()
    {
        // Drawing is skipped when the footer is hidden or has zero width or height.
        if (!Visible || Size.X <= 0 || Size.Y <= 0)
            return;

        DrawTextureRect(_rewardsBg, new Rect2(Vector2.Zero, Size), false);
        // The separator is drawn after the background so it sits on top, across the same height as
        // the spacer.
        DrawTextureRect(_separator, new Rect2(0, 0, Size.X, SeparatorHeightPx), false);
    }
}
