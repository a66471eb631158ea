using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Dwa stałe pasy kombatu: gracz (góra) i cel/PvP (dół) — alternatywa animowanego scrolla.
/// </summary>
public static class PortraitCombatLayout
{
    private const float RowVerticalPad = 8f;
    public const float DealerGap = 6f;

    public static float Scale => EntityStripPortraitLayout.ComputeLandscapeMatchScale();

    public static float PlayerBandHeight
    {
        get
        {
            var s = Scale;
            var body = 120f * s;
            var gap = 5f * s;
            return Mathf.Ceil(body + gap + RowVerticalPad);
        }
    }

    /// <summary>Pas celu = wysokość pasa gracza (monstera / NPC / PvP bez meta).</summary>
    public static float TargetBandHeight => PlayerBandHeight;

    public static float TotalCombatHeight => PlayerBandHeight + TargetBandHeight;

    public static float DealerColumnWidth
    {
        get
        {
            var s = Scale;
            return Mathf.Round(110f * s);
        }
    }
}
