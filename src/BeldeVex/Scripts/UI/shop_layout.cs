/*
 * Computes pixel sizes for the shop's card grid and formats money text for its labels. ShopLayout
 * scales design-space sizes by one portrait factor through Px. It builds card width, gap and
 * height from those sizes, then turns an available width into a column count or a row count into a
 * grid height. The shared-width helpers read live ScrollContainer sizes and scrollbar visibility,
 * so they give useful results only after layout has sized those controls. ShopMoneyFormat renders
 * amounts with space-separated groups and localized short suffixes from GameLocale, and neither
 * class keeps mutable state.
 */
using System;
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI
{
    /// <summary>Layout constants for an Item Shop button grid (cell + 1px frames + 1px gaps).</summary>
    public static class ShopLayout
    {
        public const string VerticalSeparatorTexturePath = "res://assets/ui/quests/container_vertical_seperator.png";
        public const string HorizontalSeparatorTexturePath = "res://assets/ui/quests/open_quest_seperator.png";

        // Design (landscape) geometry.
        public const int DesignCardGap = 6;
        /// <summary>
        /// The card-height helpers reuse CardWidth as the icon height, so the icon area is square.
        /// </summary>
        public const int DesignCardWidth = 75;
        public const int DesignPriceStep = 11;
        public const int DesignLimitStep = 14;
        /// <summary>Fixed inset from crystal/price text to the right edge of <see cref="DesignCardWidth"/>.</summary>
        public const int DesignPriceRightPad = 6;
        public const int DesignPriceIconGap = 2;
        public const int DesignCurrencyIconSize = 12;
        /// <summary>Design price/neg caption size.</summary>
        public const int DesignPriceFontSize = 9;
        /// <summary>Portrait premium cards — large enough to read on phone; grid columns shrink to fit column width.</summary>
        public const float PortraitCardScale = 1.38f;
        /// <remarks>Not <c>int.MaxValue</c>: BBCode inflates the price label far past the cell.</remarks>
        public const long NotForSale = 999_999L;
        /// <summary>Highest value we attempt to show as a price.</summary>
        public const long MaxPrice = 9_999_999_999L;
        /// <summary>
        /// Digit count of MaxPrice, since 9 999 999 999 has ten digits.
        /// </summary>
        public const int PriceDigits = 10;
        /// <summary>
        /// Sizes for the two separator textures above; they are plain floats and do not pass
        /// through Px.
        /// </summary>
        public const float VerticalSeparatorWidthPx = 18f;
        public const float HorizontalSeparatorHeightPx = 13f;
        public const int PortraitGoodsMinRows = 5;
        public const int PortraitBagMinRows = 4;
        public const int ColumnFooterHeight = 48;
        public const int HeaderFontSize = 14;
        public const float HeaderControlRowMinHeight = 48f;

        static bool Portrait(Node node) => PortraitUi.IsPortraitLayout(node);

        public static float CardScale(Node node) => Portrait(node) ? PortraitCardScale : 1f;
        /// <summary>
        /// In portrait the gap is 6 * 1.38 = 8.28, which rounds to 8, so HalfGap is 4. Landscape
        /// keeps 6 and 3.
        /// </summary>
        public static int CardGap(Node node) => Px(DesignCardGap, node);
        public static int HalfGap(Node node) => CardGap(node) / 2;
        /// <summary>Portrait: price text is larger than icons — extra vertical room below the icon.</summary>
        public static int PriceStep(Node node) =>
            Portrait(node) ? Math.Max(Px(DesignPriceStep, node), PriceFontSize(node) + 3) : DesignPriceStep;
        /// <summary>
        /// Like PriceStep, portrait takes the larger of the scaled step and the font size plus a
        /// margin. PriceFontSize is max(15, 12 + 5) = 17, so PriceStep is max(15, 20) = 20 and this
        /// is max(19, 21) = 21. Landscape returns 14 unscaled.
        /// </summary>
        public static int LimitStep(Node node) =>
            Portrait(node) ? Math.Max(Px(DesignLimitStep, node), PriceFontSize(node) + 4) : DesignLimitStep;
        public static int PriceRightPad(Node node) => Px(DesignPriceRightPad, node);
        public static int PriceIconGap(Node node) => Math.Max(1, Px(DesignPriceIconGap, node));
        public static int CurrencyIconSize(Node node) => Px(DesignCurrencyIconSize, node);
        /// <summary>Portrait footer price size — larger than icons.</summary>
        public static int PriceFontSize(Node node) => Portrait(node) ? Math.Max(15, Px(DesignPriceFontSize, node) + 5) : DesignPriceFontSize;
        /// <summary>Icon plus a single price line.</summary>
        public static int OneLineCardHeight(Node node) =>
            CardWidth(node) + PriceStep(node) + Px(2, node);
        /// <summary>3-line footer: price (one or two lines) + limit.</summary>
        public static int ThreeLineCardHeight(Node node) =>
            CardWidth(node) + PriceStep(node) * 2 + LimitStep(node) + Px(2, node);

        /// <summary>
        /// Returns the design value unchanged unless the scale exceeds 1.01, which happens only in
        /// portrait. Scaled values are rounded and floored at 1, so a small constant never
        /// collapses to 0.
        /// </summary>
        static int Px(int design, Node node)
        {
            float scale = CardScale(node);
            return scale > 1.01f ? Math.Max(1, Mathf.RoundToInt(design * scale)) : design;
        }
        public static int CardWidth(Node node) => Px(DesignCardWidth, node);
        /// <summary>Footer line count drives height — fewer than 3 lines use the one-line height.</summary>
        public static int CardHeight(int priceLines, Node node)
        {
            // Only 3 or more lines select the tall height, so 0, 1 and 2 all get
            // OneLineCardHeight. In landscape that is 88 px (75 + 11 + 2), against 113 (75 + 22 +
            // 14 + 2) for three lines.
            if (priceLines < 3)
                return OneLineCardHeight(node);
            return ThreeLineCardHeight(node);
        }
        /// <summary>
        /// Distance from one card's left edge to the next, 81 px in landscape.
        /// </summary>
        public static int StepX(Node node) => CardWidth(node) + CardGap(node);
        public static int StepY(int cardHeight, Node node) => cardHeight + CardGap(node);
        public static int GridWidth(int columns, Node node)
        {
            if (columns < 1)
                columns = 1;
            // A width is the cards, plus gaps only between them, plus a half-gap margin on each
            // side. For example, 3 landscape columns give 225 + 12 + 6 = 243.
            return columns * CardWidth(node) + (columns - 1) * CardGap(node) + HalfGap(node) * 2;
        }

        public static int ComputeCardColumns(int widthPx, Node node)
        {
            // Narrower than one card still yields one column, which then overflows the width.
            if (widthPx < CardWidth(node))
                return 1;
            // The estimate adds one gap back because n cards need only n - 1 gaps. For example, a
            // landscape width of 250 gives (250 - 6 + 6) / 81 = 3, and GridWidth(3) = 243 fits.
            int cols = (widthPx - HalfGap(node) * 2 + CardGap(node)) / StepX(node);
            if (cols < 1)
                cols = 1;
            // Drops columns until the exact GridWidth fits, but never below 1.
            while (cols > 1 && GridWidth(cols, node) > widthPx)
                cols--;
            return cols;
        }

        public static int GridHeight(int rows, int cardHeight, Node node)
        {
            if (rows < 1)
                rows = 1;
            // Same shape as GridWidth. For example, 2 landscape rows of 88 give 176 + 6 + 6 = 188.
            return rows * cardHeight + (rows - 1) * CardGap(node) + HalfGap(node) * 2;
        }

        /// <summary>
        /// Opaque 8-bit RGBA colors used for cell drawing.
        /// </summary>
        public static readonly Color CellBack = Color.Color8(40, 40, 40, 255);
        public static readonly Color FrameLight = Color.Color8(180, 180, 180, 255);
        public static readonly Color FrameDark = Color.Color8(96, 96, 96, 255);
        public static readonly Color LimitColor = Color.Color8(0, 128, 128, 255);
        public static readonly Color PurchaseColor = Color.Color8(0, 255, 0, 255);
        public static readonly Color DashColor = Color.Color8(192, 192, 192, 255);
        public static readonly Color InsertStripeColor = Colors.Yellow;
        /// <summary>Minimum portrait grid height for the given row count (same as the bag grid).</summary>
        public static float PortraitGridMinHeight(int rows) =>
            InventoryLayout.BagGridHeightPx(Math.Max(1, rows));

        /// <summary>
        /// Shared grid width for Goods and Bag: the smaller panel width in landscape,
        /// the larger one in portrait, minus scrollbar space.
        /// </summary>
        public static int MeasureSharedGridWidth(ScrollContainer shopScroll, ScrollContainer bagScroll)
        {
            // A result of 0 means no usable width, and ComputeSharedColumns maps it to one column.
            if (!GodotObject.IsInstanceValid(shopScroll) && !GodotObject.IsInstanceValid(bagScroll))
                return 0;
            int w0 = GodotObject.IsInstanceValid(shopScroll) ? (int)shopScroll.Size.X : 0;
            int w1 = GodotObject.IsInstanceValid(bagScroll) ? (int)bagScroll.Size.X : 0;
            if (w0 <= 0 && w1 <= 0)
                return 0;
            // A single portrait container is enough to switch both grids to the portrait rule.
            bool portrait = PortraitUi.IsPortraitLayout(shopScroll) || PortraitUi.IsPortraitLayout(bagScroll);
            int w;
            // For example, landscape widths of 400 and 300 use 300, while portrait uses 400. If
            // only one width is positive, that one is used.
            if (w0 > 0 && w1 > 0)
                w = portrait ? Math.Max(w0, w1) : Math.Min(w0, w1);
            else
                w = Math.Max(w0, w1);
            // Reserve scrollbar space so the column never hides the last cell or the price.
            int reserve = ResolveScrollbarReserve(shopScroll, bagScroll);
            // The floor is the unscaled 75 px design width, not the portrait CardWidth. For
            // example, 300 minus a 12 px scrollbar gives 288.
            return Math.Max(DesignCardWidth, w - reserve);
        }

        /// <summary>
        /// Portrait Goods and Bag column counts, from the column, the panel or the scroll widths.
        /// </summary>
        public static int ComputePortraitColumns(Control portraitColumn, Control panel, ScrollContainer shopScroll, ScrollContainer bagScroll)
        {
            int colW = 0;
            // Width sources are tried in order: the portrait column, then the panel, then the
            // wider scroll container. Sizes of 1 px or less count as not yet laid out.
            if (GodotObject.IsInstanceValid(portraitColumn) && portraitColumn.Size.X > 1f)
                colW = (int)portraitColumn.Size.X;
            else if (GodotObject.IsInstanceValid(panel) && panel.Size.X > 1f)
                colW = (int)panel.Size.X;
            else
            {
                if (GodotObject.IsInstanceValid(shopScroll) && shopScroll.Size.X > 1f)
                    colW = (int)shopScroll.Size.X;
                if (GodotObject.IsInstanceValid(bagScroll) && bagScroll.Size.X > 1f)
                    colW = Math.Max(colW, (int)bagScroll.Size.X);
            }
            if (colW <= 0)
                return 1;
            // Column counting is delegated to the bag grid, so Goods and Bag share one rule.
            return InventoryLayout.ComputeBagColumns(colW);
        }

        /// <summary>
        /// Returns the width of the widest visible vertical scrollbar among the valid containers,
        /// or 0 if none is visible.
        /// </summary>
        static int ResolveScrollbarReserve(ScrollContainer shopScroll, ScrollContainer bagScroll)
        {
            int reserve = 0;
            foreach (var sc in new[] { shopScroll, bagScroll })
            {
                if (!GodotObject.IsInstanceValid(sc))
                    continue;
                var vbar = sc.GetVScrollBar();
                if (vbar != null && vbar.Visible)
                    reserve = Math.Max(reserve, (int)vbar.Size.X);
            }
            return reserve;
        }

        public static int ComputeSharedColumns(ScrollContainer shopScroll, ScrollContainer bagScroll)
        {
            int width = MeasureSharedGridWidth(shopScroll, bagScroll);
            if (width <= 0)
                return 1;
            return InventoryLayout.ComputeBagColumns(width);
        }
    }

    /// <summary>
    /// Grouped output swaps the invariant culture's comma for a space, so it does not depend on the
    /// player's locale.
    /// </summary>
    public static class ShopMoneyFormat
    {
        /// <summary>
        /// Zero or negative amounts give an empty string, so no price is shown.
        /// </summary>
        public static string Format(long amount, bool platinum) =>
            amount <= 0 ? "" : FormatAmount(amount, platinum);

        public static string FormatAmount(long amount, bool platinum = false)
        {
            // For example, 1234567 becomes "1 234 567"; a negative amount keeps its minus sign.
            string s = amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");
            return platinum ? s + " " + GameLocale.Tr("SHOP_PLAT_SUFFIX") : s;
        }

        /// <summary>Food quantity fields: spaced groups (100 000).</summary>
        public static string FormatGroupedText(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";
            // Spaces are stripped before parsing, so text that is already grouped round-trips. For
            // example, "100000" and "100 000" both give "100 000", while unparsable text comes
            // back trimmed but otherwise unchanged.
            if (!long.TryParse(raw.Trim().Replace(" ", ""), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long n))
                return raw.Trim();
            return FormatAmount(n);
        }

        /// <summary>Limit badge, with the platinum suffix when needed.</summary>
        public static string FormatLimit(long limit, bool platinum) =>
            limit <= 0 ? "" : limit.ToString(System.Globalization.CultureInfo.InvariantCulture)
                              + (platinum ? " " + GameLocale.Tr("SHOP_PLAT_SUFFIX") : "");

        /// <summary>Short badge: truncated thousands, millions or billions.</summary>
        public static string FormatShort(long amount)
        {
            // Thresholds use the absolute value, but the signed amount is divided and truncated
            // toward zero. For example, 1999 gives "1" plus the thousand suffix, and -2500 gives
            // "-2" plus that suffix.
            long abs = Math.Abs(amount);
            if (abs >= 1_000_000_000)
                return FormatTruncated(amount, 1_000_000_000L, "MONEY_SHORT_BILLION");
            if (abs >= 1_000_000)
                return FormatTruncated(amount, 1_000_000L, "MONEY_SHORT_MILLION");
            if (abs >= 1_000)
                return FormatTruncated(amount, 1_000L, "MONEY_SHORT_THOUSAND");
            return FormatAmount(amount);
        }

        /// <summary>Inventory shop N0 prices: thousands (к), millions (кк), billions (ккк).</summary>
        public static string FormatShop(long amount)
        {
            // The sign is dropped, so -1500 formats like 1500.
            if (amount < 0)
                amount = -amount;
            if (amount < 1000)
                return FormatGrouped(amount);

            // Tries the largest power of 1000 first, from 10^18 down to 10^3, and accepts the
            // first one that both fits and divides the amount exactly to one decimal place.
            for (int power = 6; power >= 1; power--)
            {
                long divisor = Pow10(power * 3);
                if (amount < divisor)
                    continue;
                long step = divisor / 10;
                // An amount with more precision than one decimal of this unit falls through to a
                // smaller unit. For example, 1 234 000 fails at millions but succeeds at thousands
                // as "1 234" plus one suffix.
                if (amount % step != 0)
                    continue;
                long major = amount / divisor;
                // For example, 1 500 000 gives a major part of 1 and a decimal of 15 % 10 = 5, so
                // the label is "1,5" plus the million suffix. A zero decimal is omitted.
                long decimal1 = (amount / step) % 10;
                string text = FormatGrouped(major);
                if (decimal1 != 0)
                    text += "," + decimal1.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return text + ShopSuffix(power);
            }
            // Reached when no unit divides exactly. For example, 1 234 567 is shown in full as "1
            // 234 567".
            return FormatGrouped(amount);
        }

        static string FormatGrouped(long amount) =>
            amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");

        static long Pow10(int power)
        {
            // The largest power used is 18, and 10^18 still fits in a long.
            long v = 1;
            for (int i = 0; i < power; i++)
                v *= 10;
            return v;
        }

        static string ShopSuffix(int power)
        {
            // Powers 1 to 3 use their own translation keys when the lookup returns a non-empty
            // string.
            string key = power switch { 1 => "MONEY_SHORT_THOUSAND", 2 => "MONEY_SHORT_MILLION", 3 => "MONEY_SHORT_BILLION", _ => "" };
            if (key.Length > 0)
            {
                string s = GameLocale.Tr(key);
                if (!string.IsNullOrEmpty(s))
                    return s;
            }
            // Powers 4 to 6, or empty translations, repeat the thousand glyph power times. The
            // literal glyph is used if that lookup is empty too.
            string glyph = GameLocale.Tr("MONEY_SHORT_THOUSAND");
            if (string.IsNullOrEmpty(glyph))
                glyph = "к";
            string result = "";
            for (int i = 0; i < power; i++)
                result += glyph;
            return result;
        }

        /// <summary>
        /// Divides and appends the suffix without digit grouping.
        /// </summary>
        static string FormatTruncated(long amount, long divisor, string suffixKey) =>
            (amount / divisor).ToString(System.Globalization.CultureInfo.InvariantCulture)
            + GameLocale.Tr(suffixKey);
    }
}
