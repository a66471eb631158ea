using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Размеры панели быстрого доступа: сетка 3×3 в ландшафте или 9×1 в портрете
/// и ряд навигации над сеткой.
/// </summary>
public static class QuickAccessLayout
{
    public const int GridColumns = 3;
    public const int GridRows = 3;
    public const float SlotGap = 8f;

    /// <summary>
    /// Зазор между сеткой и рядом навигации.
    /// </summary>
    public const float GridNavGap = 8f;

    /// <summary>
    /// Компактный ряд навигации.
    /// </summary>
    public const float NavRowHeight = 44f;
    public const float NavButtonWidth = 52f;
    public const int NavButtonFontSize = 26;
    public const int NavLabelFontSize = 16;

    /// <summary>
    /// Минимальная высота ряда навигации в портретной раскладке.
    /// </summary>
    public const float PortraitNavRowHeightMin = 64f;

    /// <summary>
    /// Минимальная ширина кнопки навигации в портретной раскладке.
    /// </summary>
    public const float PortraitNavButtonWidthMin = 72f;

    public const int PortraitNavButtonFontSizeMin = 40;
    public const int PortraitNavLabelFontSizeMin = 28;

    /// <summary>
    /// Зазор между слотами портретной сетки.
    /// </summary>
    public const float PortraitSlotGap = 4f;

    /// <summary>
    /// Отступ портретной сетки от края колонки.
    /// </summary>
    public const float PortraitSlotOuterPadPx = 10f;

    /// <summary>
    /// Тот же отступ в ландшафте.
    /// </summary>
    public const float LandscapeSlotOuterPadPx = PortraitSlotOuterPadPx;

    public const float PortraitSlotSafetyPadPx = 16f;

    public const float TopGap = 8f;
    public const float BottomGap = 8f;

    public const float EnterButtonOverlap = 36f;

    public const float LandscapeHostPad = 24f;

    public const int PortraitGridColumns = 9;
    public const int PortraitGridRows = 1;

    /// <summary>Цифра цифровой клавиатуры ↔ слот сетки: нижний ряд — цифры 1–3.</summary>
    public static int NumpadDigitForSlot(int slotIndex)
    {
        int col = slotIndex % GridColumns;
        int row = slotIndex / GridColumns;
        return (GridRows - 1 - row) * GridColumns + col + 1;
    }

    public static int SlotIndexForNumpadDigit(int digit)
    {
        int i = digit - 1;
        int col = i % GridColumns;
        int row = i / GridColumns;
        return (GridRows - 1 - row) * GridColumns + col;
    }

    public static float LandscapeHostWidth => ComputePanelSize(MaxSlotSize).X + LandscapeHostPad * 2f;

    public static float MaxSlotSize => 75f;

    public static float NaturalPanelHeight(float regionWidth)
    {
        float s = ComputeSlotSize(regionWidth, 10000f);
        return ComputePanelSize(s).Y;
    }

    private static float PortraitMatchScale => EntityStripPortraitLayout.ComputeLandscapeMatchScale();

    public static float PortraitNavRowHeight =>
        Mathf.Max(PortraitNavRowHeightMin, Mathf.Round(NavRowHeight * PortraitMatchScale));

    public static float PortraitNavButtonWidth =>
        Mathf.Max(PortraitNavButtonWidthMin, Mathf.Round(NavButtonWidth * PortraitMatchScale));

    public static int PortraitNavButtonFontSize =>
        Mathf.Max(PortraitNavButtonFontSizeMin, Mathf.RoundToInt(NavButtonFontSize * PortraitMatchScale));

    public static int PortraitNavLabelFontSize =>
        Mathf.Max(PortraitNavLabelFontSizeMin, Mathf.RoundToInt(PortraitSlotSafetyPadPx * PortraitMatchScale));

    /// <summary>Полная высота портретной панели: ряд навигации + 8 + слот + 10.</summary>
    public static float PortraitNaturalPanelHeight(float regionWidth)
    {
        float slot = ComputePortraitSlotSize(regionWidth);
        return slot <= 0f ? 0f : PortraitNavRowHeight + 8f + slot + 2f * 5f;
    }

    /// <summary>
    /// Наибольший размер слота, при котором портретная сетка 9×1 умещается в ширину.
    /// </summary>
    public static float ComputePortraitSlotSize(float availableWidth)
    {
        if (availableWidth <= 0f)
            return 0f;
        float inner = Mathf.Max(0f, availableWidth - 2f * PortraitSlotOuterPadPx - PortraitSlotSafetyPadPx);
        float gridPad = PortraitSlotGap * (PortraitGridColumns - 1);
        float maxSlot = Mathf.Floor((inner - gridPad) / PortraitGridColumns);
        while (maxSlot > 1f && ComputePortraitGridSize(maxSlot).X > inner)
            maxSlot--;
        return Mathf.Max(0f, maxSlot);
    }

    public static Vector2 ComputePortraitGridSize(float slotSize)
    {
        if (slotSize <= 0f)
            return Vector2.Zero;
        float gridW = PortraitGridColumns * slotSize + PortraitSlotGap * (PortraitGridColumns - 1);
        return new Vector2(gridW, slotSize);
    }

    /// <summary>Наибольший слот сетки 3×3 по ширине и высоте, не больше <see cref="MaxSlotSize"/>.</summary>
    public static float ComputeSlotSize(float availableWidth, float availableHeight)
    {
        if (availableWidth <= 0f || availableHeight <= 0f)
            return 0f;
        float navConstraint = Mathf.Max(0f, availableHeight - NavRowHeight - GridNavGap);
        float byWidth = (availableWidth - 2f * SlotGap) / 3f;
        float byHeight = (navConstraint - 2f * SlotGap) / 3f;
        return Mathf.Floor(Mathf.Min(MaxSlotSize, Mathf.Min(byWidth, byHeight)));
    }

    public static Vector2 ComputeGridSize(float slotSize)
    {
        if (slotSize <= 0f)
            return Vector2.Zero;
        float gridW = 3f * slotSize + SlotGap * 2f;
        float gridH = 3f * slotSize + SlotGap * 2f;
        return new Vector2(gridW, gridH);
    }

    public static Vector2 ComputePanelSize(float slotSize)
    {
        Vector2 grid = ComputeGridSize(slotSize);
        if (grid == Vector2.Zero)
            return Vector2.Zero;
        return new Vector2(grid.X + 2f * LandscapeSlotOuterPadPx, NavRowHeight + GridNavGap + grid.Y + LandscapeSlotOuterPadPx);
    }
}
