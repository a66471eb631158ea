namespace BeldeVex.UI;

/// <summary>
/// Правила ширины и прокрутки для блока «мешка» между панелью инвентаря и плейтом веса.
/// </summary>
public static partial class InventoryLayout
{
    /// <summary>Контракт для дальнейших переделок разметки мешка.</summary>
    public static class InventoryBagFooterLayoutRules
    {
        /// <summary>Ширина ряда = слоты; ExpandFill задаёт только column-width, не ширину ряда.</summary>
        public const string MeasureRowWidthNote =
            "BagSlotGrid.MeasureRowWidthPx: позиции слотов, не Size.X контейнера";

        /// <summary>Viewport шире ряда → scroll + отступ; высота по числу слотов.</summary>
        public const string ViewportWiderThanRow =
            "_bagScrollHost ExpandFill; row width только у _bagRowWidthHost и футера";

        /// <summary>Число колонок из ширины панели инвентаря за вычетом левых колонок.</summary>
        public const string ColumnCountFromPanelSize =
            "MeasureBagLayoutWidth: InventoryPanel.Size минус левые колонки; не Size ряда, колонки и scroll";

        /// <summary>_GetMinimumSize читает LayoutWidth из SetLayoutWidth, не из детей.</summary>
        public const string FooterWidthNotFromChildren =
            "InventoryBagFooter._GetMinimumSize возвращает _layoutWidth из SetLayoutWidth";

        public static float RowWidthPx(int columns)
        {
            return BagGridWidthPx(columns);
        }
    }
}
