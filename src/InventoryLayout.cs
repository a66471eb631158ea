/*
 * Pixel constants and helpers for the inventory screen: sizes for the flowers column, presents
 * plate, equipment doll and bag grid. BagAreaWidthFromPanel subtracts the left columns and a gap
 * from the panel width. ComputeBagColumns then fits as many 75 px cells with 2 px gaps as that
 * width allows, and the row count follows from BagMaxSlots. Equipment slots have fixed positions
 * on the 248 px panel and a draw order that puts slot 0 on top.
 */
using System;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Константы сетки инвентаря (пиксели экрана; макет в полном окне).
/// </summary>
public static partial class InventoryLayout
{
    public const int ItemSize = 75;
    public const int CellSize = ItemSize;
    /// <summary>Иконка предмета в ячейке (как <see cref="ItemSize"/>).</summary>
    public const int IconSize = ItemSize;
    /// <summary>
    /// Distance between left edges of neighbouring cells: 75 px item plus 2 px gap equals 77.
    /// </summary>
    public const int CellStep = ItemSize + 2;

    public const int FlowersItemSize = 75;
    public const int FlowersColumns = 1;
    public const int FlowersSlotGap = 2;
    public const int FlowersScrollAfterCount = 7;

    public const int PresentsPlateWidth = 90;
    public const int PresentsPlateHeight = 555;
    public const int PresentsViewportWidth = 75;
    public const int PresentsViewportHeight = 545;
    public const float PresentsViewportInsetX = 7.5f;
    public const float PresentsViewportInsetY = 5.5f;
    public const int PresentsPullLeft = 5;

    public const int EquipmentDesignWidth = 248;
    public const int EquipmentDesignHeight = 543;
    public const int DollPlateWidth = 260;
    public const int DollPlateHeight = 555;
    public const int LeftPlatesHeight = 555;
    public const int EquipmentSlotsOffsetY = 6;
    public const int ColumnGap = 4;

    public const int BagMaxSlots = 75;
    public const int BagSlotGap = 2;
    public const int BagFooterHeight = 99;
    public const int FooterCapWidth = 10;
    public const int FooterCenterTileWidth = 193;
    public const int FooterDesignHeight = 100;

    public const int WeightPlateWidth = 235;
    public const int WeightPlateHeight = 80;
    public const int WeightPlateOffsetLeft = 10;

    public const int DropZoneWidth = 93;
    public const int DropZoneHeight = 92;
    public const int DropZoneOffsetRight = 10;

    public static int FlowersGridWidth => ItemSize;
    public static Vector2 PresentsPlateSize => new(PresentsPlateWidth, PresentsPlateHeight);
    public static Vector2 PresentsViewportSize => new(PresentsViewportWidth, PresentsViewportHeight);

    public static Vector2 PresentsViewportOffset =>
        new(PresentsViewportInsetX, PresentsViewportInsetY);

    /// <summary>Колонка котелка: ширина ряда 75 + прокрутка 10.</summary>
    public static int FlowersColumnWidth => FlowersGridWidth + 10;

    /// <summary>Эталонный размер пергамента.</summary>
    public static Vector2 ParchmentSize => new(244f, 544f);

    public static Vector2 DollSectionSize => new(256f, 556f);

    /// <summary>Панель слотов 8p: 248 × 543 px.</summary>
    public static Vector2 EquipmentDesignSize =>
        new(EquipmentDesignWidth, EquipmentDesignHeight);

    public static Vector2 DollPlateSize => new(DollPlateWidth, DollPlateHeight);

    public static Vector2 LeftPlatesSize => new(DollPlateWidth, LeftPlatesHeight);

    public static Vector2 DollPlateOffset => new(-6f, 0f);

    /// <summary>Слоты ниже серебряной рамы панели.</summary>
    public static Vector2 EquipmentSlotsLayerOffset =>
        new(0f, EquipmentSlotsOffsetY);

    public static int EquipmentPanelWidth => EquipmentDesignWidth;

    public static int EquipmentPanelHeight => EquipmentDesignHeight;

    public static int DollColumnWidth => DollPlateWidth;

    /// <summary>
    /// 85 + 4 + 260 = 349 px taken by the flowers and doll columns.
    /// </summary>
    public static int LeftColumnWidth => FlowersColumnWidth + ColumnGap + DollColumnWidth;

    /// <summary>Плейт веса 235×80.</summary>
    public static Vector2 WeightPlateSize => new(WeightPlateWidth, WeightPlateHeight);

    public static Vector2 DropZoneSize => new(DropZoneWidth, DropZoneHeight);

    /// <summary>Резерв справа в ряду 2 футера (мусорка + скорость), без добавки прокрутки.</summary>
    public static int BagScrollEndPad => CellStep;

    public static int BagGridSlotCount => BagMaxSlots;

    /// <summary>
    /// Rows for all BagMaxSlots slots, rounded up: 8 columns give (75 + 7) / 8 = 10 rows. A column
    /// count below 1 is treated as 1.
    /// </summary>
    public static int BagRowCount(int columns)
    {
        if (columns < 1)
            columns = 1;
        return (BagGridSlotCount + columns - 1) / columns;
    }

    public static float BagAreaWidthFromPanel(float panelWidthPx)
    {
        // Width left after the left columns and one more gap, never negative: a 1000 px panel
        // leaves 1000 − 349 − 4 = 647.
        return Mathf.Max(0f, panelWidthPx - LeftColumnWidth - ColumnGap);
    }

    /// <summary>Число колонок из ширины viewport + конечного отступа (высота — от кол-ва слотов).</summary>
    public static int ComputeBagColumns(int widthPx)
    {
        if (widthPx < ItemSize)
            return 1;
        // The first guess allows for no gap after the last cell: 647 gives 649 / 77 = 8. The loop
        // then drops columns while the exact width is still too wide; 8 columns need 614 px, so 8
        // stays.
        int columns = (widthPx + BagSlotGap) / CellStep;
        while (columns > 1 && BagGridWidthPx(columns) > widthPx)
            columns--;
        return Math.Max(1, columns);
    }

    public static float BagGridWidthPx(int columns)
    {
        // Cells plus gaps only between them: 8 columns give 600 + 14 = 614 px.
        return columns * ItemSize + (columns - 1) * BagSlotGap;
    }

    public static float BagGridHeightPx(int rowCount)
    {
        return rowCount * ItemSize + (rowCount - 1) * BagSlotGap;
    }

    /// <summary>Локальная позиция слота 8p на панели 248 px (1:1 к полному окну).</summary>
    public static Vector2 EquipmentSlotPosition(int index)
    {
        // Indices outside 0 to 11 give Vector2.Zero.
        return index switch
        {
            0 => new Vector2(85f, 9f),
            1 => new Vector2(10f, 84f),
            2 => new Vector2(160f, 84f),
            3 => new Vector2(160f, 159f),
            4 => new Vector2(10f, 159f),
            5 => new Vector2(10f, 309f),
            6 => new Vector2(160f, 309f),
            7 => new Vector2(10f, 384f),
            8 => new Vector2(160f, 384f),
            9 => new Vector2(85f, 459f),
            10 => new Vector2(10f, 234f),
            11 => new Vector2(160f, 234f),
            _ => Vector2.Zero
        };
    }

    /// <summary>
    /// Matches the twelve cases of EquipmentSlotPosition and the twelve entries of the draw order.
    /// </summary>
    public static int EquipmentSlotCount => 12;

    /// <summary>
    /// Порядок отрисовки слотов; слот 0 рисуется последним, поверх остальных.
    /// </summary>
    public static ReadOnlySpan<int> EquipmentSlotDrawOrder =>
        [1, 2, 3, 9, 10, 11, 4, 5, 6, 7, 8, 0];
}
