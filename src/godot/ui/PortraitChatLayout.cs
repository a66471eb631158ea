using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Czat portrait: pasek wpisu + jedna linia tabek → porównanie z <see cref="BattleWindowMapPanel"/>,
/// ikony / HUD kombatu ze stripem reszty UI (720×1280 → realny viewport).
/// </summary>
public static class PortraitChatLayout
{
    public const int LandscapeChatFontSize = 14;
    public const int MinChatFontSize = 22;

    private static float MatchScale =>
        EntityStripPortraitLayout.ComputeLandscapeMatchScale();

    public static int ChatFontSize =>
        Mathf.Max(MinChatFontSize, Mathf.RoundToInt(LandscapeChatFontSize * MatchScale));

    public static int ChatInputFontSize => ChatFontSize + 2;

    public static float ChatInputRowHeight =>
        Mathf.Max(48f, 38f * MatchScale);

    /// <summary>Tekst tabek — ekwiwalent przycisków Wszyscy / Pokoj / Niewolnik w kafelkach bitwy.</summary>
    public static int TabFontSize =>
        Mathf.Max(MinChatFontSize, Mathf.RoundToInt(15f * MatchScale));

    /// <summary>Wysokość tabki w screen-px (realny viewport) — porównanie z przyciskami <see cref="BattleWindowMapPanel"/>.</summary>
    public static float TabDisplayHeight =>
        Mathf.Max(76f, Mathf.Round(56f * MatchScale * 0.9f));

    /// <summary>Łącznie z akcentową ramką wybranej tabki (ChatMetrics.TabBorder*).</summary>
    public static float TabBarHeight =>
        TabDisplayHeight
        + ChatMetrics.TabBorderDisplayHeight * (TabDisplayHeight / 56f);

    /// <summary>Ikona przycisku — nieco mniejsza niż tabka.</summary>
    public static float ToolbarIconSize => TabDisplayHeight * 0.64f;

    /// <summary>Pole wyszukiwania listy graczy (wyższe od tabek — czytelne na telefonie).</summary>
    public static float PlayerListSearchFieldHeight =>
        Mathf.Max(
            Mathf.Max(
                44f,
                Mathf.Round(26.80851f * MatchScale)) + 10f,
            40f * MatchScale);
}
