using Godot;

namespace BeldeVex.UI;

/// <summary>
/// A Label that is always happy to shrink below its natural text size, even with autowrap off.
///
/// Godot's containers sum each child's minimum WIDTH, and a Label's minimum width is its
/// natural single-line text width regardless of autowrap mode. So once one label's text
/// outgrows the block, its minimum widens the whole container past the rect.
///
/// This overrides the WIDTH axis to zero, so text that outgrows its row when the row
/// is tight truncates cleanly (ellipsis for single-line labels; wrap for the info
/// line) instead of overflowing, while still using its natural width when the row is wide
/// enough. The HEIGHT axis keeps a natural line height estimate, capped at HeightCap.
/// </summary>
public partial class BulletinFitLabel : Label
{
    /// <summary>Upper bound for the height axis, never more than three lines.
    /// 0 = uncapped.</summary>
    public float HeightCap { get; set; }

    public override Vector2 _GetMinimumSize()
    {
        var lineHeight = Mathf.Max(1, GetThemeFontSize("font_size") * 1.2f);
        var minH = HeightCap > 0 ? Mathf.Min(HeightCap, lineHeight * 3f) : lineHeight;
        return new Vector2(0, minH);
    }
}
