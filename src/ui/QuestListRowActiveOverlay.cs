using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Retail selected-row overlay from <c>MSG_ROW_HIGH_ON_L</c> (0x32dc).
///
/// Retail uses cached insertable asset 0x473b directly as a bottom-right row overlay. The source
/// pixels are already the row length on X: stretching them horizontally covers the lower quest TCP
/// entries, matching the original screenshot. Do NOT width-fit or shrink-render the asset.
/// Callers SetActive(true) only when a TCP/ETCP quest entry matches the cursor; reposition on
/// SyncLayout after rebuilds/layout.
/// </summary>
internal sealed partial class QuestListRowActiveOverlay : Control
{
    private const float ActiveRightOverhangPx = 7f;

    private float _rowWidth;
    private bool _active;

    public required Texture2D Texture { get; init; }

    public float RowHeightPx { get; set; }

    public void SetActive(bool active)
    {
        _active = active;
        Visible = active;
        QueueRedraw();
    }

    public void SyncLayout(float rowWidth)
    {
        _rowWidth = rowWidth;
        if (_active)
        {
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        if (!_active || _rowWidth <= 0f)
        {
            return;
        }

        var texSize = Texture.GetSize();
        if (texSize.Y <= 0f)
        {
            return;
        }

        // Match the asset to the current row height while preserving its natural row length.
        var scale = RowHeightPx / texSize.Y;

        var drawSize = texSize * scale;
        var pos = new Vector2(_rowWidth + ActiveRightOverhangPx - drawSize.X, 0f);
        DrawTextureRect(Texture, new Rect2(pos, drawSize), false);
    }
}
