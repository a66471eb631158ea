/*
 * Shows four currency amounts as framed cells, each with an icon and a short-formatted amount, and
 * toggles a popup listing every currency's full name and amount on a left click or first-finger
 * tap. _Ready builds the cells and popup; the sizing methods store icon size, font size, gap and
 * strip height, which later placement and Refresh read. Refresh pulls values from the session's
 * currency catalog and starts icon loads. Icons come from the image cache, a bundled gold texture
 * or asynchronous requests, and a generation counter drops callbacks that arrive after a newer
 * Refresh. Sizing calls made before the node is ready only record sizes and the minimum size.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Four currency icons with compact amounts for the HUD status strip.
/// Lays out as one row of four or stacked 2x2.
/// </summary>
public partial class StatusCurrencyStrip : Control
{
    public const float IconSize = 19f;
    public const int ValueFontSize = 11;
    /// <summary>Pixel gap between icon and amount text.</summary>
    public const int IconTextGap = 2;
    public const int CellGap = 4;
    public const int RowGap = 2;
    public const float StripHeight = 40f;
    /// <summary>
    /// Width of the square slot each icon is centred in; the amount text starts after it.
    /// </summary>
    private const float IconSlot = 24f;

    private static readonly Color ValueColor = new(0.98f, 0.98f, 1f, 1f);

    /// <summary>Currency order: 0 gold, 4 bank, 1 platinum, 19 palladium.</summary>
    private static readonly uint[] CurrencyOrder = [
        0u,
        4u,
        1u,
        19u,
    ];

    /// <summary>
    /// Parallel to CurrencyOrder: index i is the localisation key used when currency i has no
    /// catalog name, so both arrays must keep the same order and length.
    /// </summary>
    private static readonly string[] FallbackNameKeys = [
        "SHOP_CURRENCY_GOLD",
        "BANK_CURRENCY_BANK",
        "SHOP_CURRENCY_PLATINUM",
        "SHOP_CURRENCY_PALLADIUM",
    ];

    /// <summary>
    /// These three arrays share CurrencyOrder's indexing and stay null until _Ready fills them.
    /// </summary>
    private readonly Control?[] _chips = new Control?[CurrencyOrder.Length];
    private readonly TextureRect?[] _icons = new TextureRect?[CurrencyOrder.Length];
    private readonly Label?[] _values = new Label?[CurrencyOrder.Length];
    private float _iconSize = IconSize;
    private int _valueFontSize = ValueFontSize;
    private int _hSeparation = CellGap;
    private float _stripHeight = StripHeight;
    private Control? _grid;
    private TapHintPopup? _hintPopup;
    /// <summary>
    /// Bumped on each Refresh; icon callbacks capture the value at request time and apply only if
    /// it still matches.
    /// </summary>
    private uint _iconBindGeneration;

    public bool IsHintVisible => _hintPopup is not null && _hintPopup.IsHintVisible;
    public float CurrentStripHeight => _stripHeight;

    public event Action? HintOpened;

    public override void _Ready()
    {
        // Stop makes this control take the clicks, while every child below uses Ignore so input
        // passes through to it.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // Must be false: root VBox + shrink_center parents clip opposite sides otherwise.
        ClipContents = false;
        CustomMinimumSize = new Vector2(0f, StripHeight);

        // The container holding the cells fills the strip until AlignCompactLeft switches it to
        // top-left anchoring.
        _grid = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _grid.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_grid);

        for (var i = 0; i < CurrencyOrder.Length; i++)
        {
            var chip = CreateCell(i);
            _chips[i] = chip;
            _grid.AddChild(chip);
        }

        _hintPopup = new TapHintPopup();
        AddChild(_hintPopup);
    }

    /// <summary>
    /// The input handler is connected on tree entry and disconnected on exit.
    /// </summary>
    public override void _EnterTree() =>
        GodotSignalUtil.ConnectIfMissing(this, SignalName.GuiInput, Callable.From<InputEvent>(OnGuiInput));

    public override void _ExitTree() =>
        GodotSignalUtil.DisconnectIfConnected(this, SignalName.GuiInput, Callable.From<InputEvent>(OnGuiInput));

    private Control CreateCell(int index)
    {
        var cell = new Control { MouseFilter = MouseFilterEnum.Ignore };

        var panel = new NinePatchRect
        {
            Texture = V6Ui.BarFrame,
            PatchMarginLeft = 8,
            PatchMarginTop = 8,
            PatchMarginRight = 8,
            PatchMarginBottom = 8,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        cell.AddChild(panel);

        var icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        cell.AddChild(icon);
        _icons[index] = icon;

        var value = new Label
        {
            ClipText = true,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        value.AddThemeFontOverride("font", LoginDesign.SansBold);
        value.AddThemeFontSizeOverride("font_size", _valueFontSize);
        value.AddThemeColorOverride("font_color", new Color("f4e4c2"));
        value.AddThemeColorOverride("font_shadow_color", new Color(0.05f, 0.03f, 0.02f, 1f));
        value.AddThemeConstantOverride("shadow_offset_y", 1);
        cell.AddChild(value);
        _values[index] = value;

        return cell;
    }

    /// <summary>Positions 4-column (HUD) or 2x2 (stacked sidebar) grid cells.</summary>
    public void LayoutChips(int columns, float chipWidth, float chipHeight, float gapX, float gapY,
        int fontSize)
    {
        // Any value up to 2 means the 2x2 layout; anything larger means one row of four.
        columns = columns <= 2 ? 2 : 4;
        _valueFontSize = Mathf.Max(1, fontSize);
        var rows = columns == 4 ? 1 : 2;
        // Example: four columns of width 60 with gapX 4 give 4*60 + 3*4 = 252; two rows of height
        // 18 with gapY 2 give a strip height of 38.
        var totalWidth = columns * chipWidth + (columns - 1) * gapX;
        _stripHeight = rows * chipHeight + (rows - 1) * gapY;
        CustomMinimumSize = new Vector2(totalWidth, _stripHeight);

        // Before _Ready the cells do not exist yet, so only the sizes are recorded.
        if (!IsNodeReady())
            return;

        for (var i = 0; i < _chips.Length; i++)
        {
            var chip = _chips[i];
            if (!GodotObject.IsInstanceValid(chip))
                continue;
            // In 2x2 mode index 3 lands at column 1, row 1; in the single row, index equals
            // column.
            var col = columns == 4 ? i : i % 2;
            var row = columns == 4 ? 0 : i / 2;
            chip.Position = new Vector2(col * (chipWidth + gapX), row * (chipHeight + gapY));
            chip.Size = new Vector2(chipWidth, chipHeight);
            PlaceChipContents(chip, _icons[i], _values[i]);
        }
    }

    /// <summary>Centres the icon in a fixed slot at the left edge; the amount follows the slot. Both vertically centered.</summary>
    private static void PlaceChipContents(Control chip, TextureRect? icon, Label? value)
    {
        if (icon is null || value is null ||
            !GodotObject.IsInstanceValid(icon) || !GodotObject.IsInstanceValid(value))
            return;

        const float slot = IconSlot;
        // Example: a chip 30 high gives y = 3; an icon without texture (20 px) is offset by 2
        // more, ending at (8, 5) inside the 24 px slot.
        var y = (chip.Size.Y - slot) * 0.5f;
        icon.Position = new Vector2(6f + (slot - NativeIconSize(icon)) * 0.5f, y + (slot - NativeIconSize(icon)) * 0.5f);
        var native = NativeIconSize(icon);
        icon.Size = new Vector2(native, native);

        value.AddThemeFontOverride("font", LoginDesign.SansBold);
        value.Position = new Vector2(6f + slot + 4f, 0f);
        // The label fills the rest of the chip after the slot and a 4 px right margin, clamped to
        // zero on very narrow chips.
        value.Size = new Vector2(Mathf.Max(0f, chip.Size.X - value.Position.X - 4f), chip.Size.Y);
    }

    /// <summary>Icons are native UI art. Never stretch them to label/button height; only centre them.</summary>
    private static float NativeIconSize(TextureRect icon)
    {
        var texture = icon.Texture;
        if (texture is null)
            return 20f;
        // Uses the larger texture dimension, so the icon rect stays square and the texture is
        // drawn at its own size rather than scaled to the cell.
        return Mathf.Max(texture.GetWidth(), texture.GetHeight());
    }

    /// <summary>Sets icon height and amount font size. Call Refresh() after.</summary>
    public void ApplyMetrics(float iconSize, int fontSize)
    {
        // Icon size is floored at 14 and font size at ValueFontSize (11), whatever the caller
        // passes.
        _iconSize = Mathf.Max(14f, iconSize);
        _valueFontSize = Mathf.Max(ValueFontSize, fontSize);
        // Height covers two rows of the taller of icon and text. Defaults 19 and 11 give max(19,
        // 17) = 19, so 19*2 + 2 = 40, the StripHeight constant.
        var stripH = Mathf.Max(_iconSize, _valueFontSize + 6f);
        _stripHeight = stripH * 2f + RowGap;
        CustomMinimumSize = new Vector2(0f, _stripHeight);

        if (!IsNodeReady())
            return;

        foreach (var value in _values)
        {
            if (value is not null && GodotObject.IsInstanceValid(value))
                value.AddThemeFontSizeOverride("font_size", _valueFontSize);
        }
    }

    /// <summary>Adds the spare row width to the cell gap after a compact metrics fit.</summary>
    public void SpreadToAvailableWidth(float maxWidth)
    {
        if (maxWidth <= 1f)
            return;

        // The spare width is added to the gap already stored, so repeated calls accumulate unless
        // FitMetricsToWidth or RestoreDefaultMetrics resets it first.
        var extra = Mathf.Max(0f, maxWidth - MeasurePreferredWidth());
        _hSeparation += Mathf.RoundToInt(extra);
        ApplyMetrics(_iconSize, _valueFontSize);
    }

    /// <summary>Pins the cells to the left edge after an exact compact layout fit.</summary>
    public void AlignCompactLeft()
    {
        if (!GodotObject.IsInstanceValid(_grid))
            return;

        _grid.SetAnchorsPreset(LayoutPreset.TopLeft);
        _grid.Position = Vector2.Zero;
    }

    /// <summary>Shrinks gap, icon and font only until the row fits the width.</summary>
    public void FitMetricsToWidth(float maxWidth, float iconSize, int fontSize)
    {
        // Starts from the default gap so earlier fits or spreads do not carry over.
        _hSeparation = CellGap;
        ApplyMetrics(iconSize, fontSize);
        // Shrinks in a fixed order: gap down to 2 first, then icon down to 18, then font down to
        // 12. It stops when the measured width fits or all three are at their floor.
        while (MeasurePreferredWidth() > maxWidth && (iconSize > 18f || fontSize > 12 || _hSeparation > 2))
        {
            if (_hSeparation > 2)
                _hSeparation--;
            else if (iconSize > 18f)
                iconSize -= 1f;
            else
                fontSize--;
            ApplyMetrics(iconSize, fontSize);
        }
    }

    public void RestoreDefaultMetrics()
    {
        _hSeparation = CellGap;
        ClipContents = false;
        ApplyMetrics(IconSize, ValueFontSize);
    }

    public float MeasurePreferredWidth()
    {
        // The fallback theme font measures a sample amount string at the current size; without a
        // font, each character is estimated from the size (11 gives 49.5).
        var font = ThemeDB.FallbackFont;
        var valueWidth = font?.GetStringSize("000kkk",
                HorizontalAlignment.Left, -1f, _valueFontSize).X ?? _valueFontSize * 4.5f;
        var cellWidth = _iconSize + IconTextGap + valueWidth;
        // Counts two cells and one gap. Example: icon 19, gap 2 and value 49.5 make a cell of
        // 70.5, so 141 + 4 = 145.
        return cellWidth * 2f + _hSeparation;
    }

    public void Refresh()
    {
        // The label and icon arrays are empty until _Ready, so a refresh before then does nothing.
        if (!IsNodeReady())
            return;

        var catalog = GameSession.Instance.World.CurrencyCatalog;
        // Cancels out-of-order callbacks from an older sidebar/HUD binding.
        _iconBindGeneration++;
        var generation = _iconBindGeneration;
        for (var i = 0; i < CurrencyOrder.Length; i++)
        {
            var currencyId = CurrencyOrder[i];
            var info = catalog.Find(currencyId);
            // A currency missing from the catalog shows an amount of 0.
            _values[i]!.Text = ShopMoneyFormat.FormatShort(info?.Value ?? 0);
            _values[i]!.AddThemeFontSizeOverride("font_size", _valueFontSize);
            LoadIcon(currencyId, info, _icons[i]!, generation);
            // Re-placing the chip picks up an icon texture that was already cached and set by
            // LoadIcon.
            if (GodotObject.IsInstanceValid(_chips[i]))
                PlaceChipContents(_chips[i]!, _icons[i], _values[i]);
        }

        // An open popup is rebuilt so its amounts match the strip.
        RefreshHintIfOpen();
    }

    public void HideHint() => _hintPopup?.HideHint();

    private void OnGuiInput(InputEvent @event)
    {
        // Only a left-button press or the first touch point's press opens or closes the hint;
        // releases and other buttons fall through.
        var activate = @event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }
                       || @event is InputEventScreenTouch { Pressed: true, Index: 0 };
        if (!activate)
            return;

        ToggleHint();
        // Marks the event handled so controls beneath the strip do not also react to the tap.
        AcceptEvent();
    }

    private void ToggleHint()
    {
        if (_hintPopup!.IsHintVisible)
        {
            HideHint();
            return;
        }

        var text = BuildHintText();
        if (string.IsNullOrEmpty(text))
            return;

        _hintPopup.ShowAt(this, text);
        // Raised only when the popup opens, not when it closes.
        HintOpened?.Invoke();
    }

    private void RefreshHintIfOpen()
    {
        if (_hintPopup is null || !_hintPopup.IsHintVisible)
            return;

        var text = BuildHintText();
        if (string.IsNullOrEmpty(text))
            HideHint();
        else
            _hintPopup.ShowAt(this, text);
    }

    private static string BuildHintText()
    {
        var catalog = GameSession.Instance.World.CurrencyCatalog;
        var builder = new System.Text.StringBuilder();
        for (var i = 0; i < CurrencyOrder.Length; i++)
        {
            var info = catalog.Find(CurrencyOrder[i]);
            var name = ResolveName(info, FallbackNameKeys[i]);
            var amount = ShopMoneyFormat.FormatAmount(info?.Value ?? 0);
            // Lines are joined with newlines, giving one "name: amount" line per currency in
            // CurrencyOrder order.
            if (builder.Length > 0)
                builder.Append('\n');
            builder.Append(name).Append(": ").Append(amount);
        }

        return builder.ToString();
    }

    private static string ResolveName(CurrencyInfo? info, string fallbackKey)
    {
        // A catalog name that is null, empty or whitespace falls back to the localised key.
        if (!string.IsNullOrWhiteSpace(info?.Name))
            return info.Name!;
        return GameLocale.Tr(fallbackKey);
    }

    private void LoadIcon(uint currencyId, CurrencyInfo? info, TextureRect icon, uint generation)
    {
        // Without an image service the icon is hidden and the amount is still shown.
        if (!ImageService.TryGetInstance(out var images))
        {
            icon.Visible = false;
            return;
        }

        if (info is null)
        {
            // For an uncatalogued currency, gold tries the bundled texture first; otherwise the
            // currency id is requested as the image id with time 0.
            if (currencyId == 0u && ApplyBundledGold(icon))
                return;
            RequestCurrencyIcon(images, currencyId, 0, icon, generation);
            return;
        }

        // Currencies drawn with an item's image resolve their icon through the item data instead
        // of the currency images.
        if (info.UsesItemImage)
        {
            LoadItemIcon(images, info, icon, generation);
            return;
        }

        if (currencyId == 0u && ApplyBundledGold(icon))
            return;

        RequestCurrencyIcon(images, info.ResolveImageId(), info.ImageTime, icon, generation);
    }

    private void LoadItemIcon(ImageService images, CurrencyInfo info, TextureRect icon, uint generation)
    {
        // An item that is not known yet comes back empty, which hides the icon for this refresh.
        var item = GameSession.Instance.World.Items.GetOrRequest(info.ItemId);
        if (item.IsEmpty || item.ImageId == 0)
        {
            icon.Visible = false;
            return;
        }

        if (images.TryGetCachedTexture(ImageCategory.Items, item.ImageId, out var texture) && texture is not null)
        {
            icon.Texture = texture;
            icon.Visible = true;
            RelayoutIcon(icon);
            return;
        }

        images.RequestItem(item.ImageId, item.LastTime, tex =>
        {
            // The callback is ignored if the icon node was freed or a later Refresh started a
            // newer binding.
            if (!GodotObject.IsInstanceValid(icon) || generation != _iconBindGeneration)
                return;
            icon.Texture = tex;
            // A null texture from the request hides the icon rather than leaving the previous one.
            icon.Visible = tex is not null;
            RelayoutIcon(icon);
        });
    }

    private void RequestCurrencyIcon(ImageService images, uint imageId, uint imageTime, TextureRect icon, uint generation)
    {
        if (images.TryGetCachedTexture(ImageCategory.Currency, imageId, out var texture) && texture is not null)
        {
            icon.Texture = texture;
            icon.Visible = true;
            RelayoutIcon(icon);
            return;
        }

        images.RequestCurrency(imageId, imageTime, tex =>
        {
            if (!GodotObject.IsInstanceValid(icon) || generation != _iconBindGeneration)
                return;
            icon.Texture = tex;
            icon.Visible = tex is not null;
            RelayoutIcon(icon);
        });
    }

    /// <summary>
    /// Finds the chip that owns this icon by reference and re-places it, because icon placement
    /// depends on the texture's size.
    /// </summary>
    private void RelayoutIcon(TextureRect icon)
    {
        for (var i = 0; i < _icons.Length; i++)
        {
            if (_icons[i] == icon && GodotObject.IsInstanceValid(_chips[i]))
            {
                PlaceChipContents(_chips[i]!, _icons[i], _values[i]);
                return;
            }
        }
    }

    private bool ApplyBundledGold(TextureRect icon)
    {
        var bundled = BundledCurrencyIcons.GetGold();
        // Returning false lets LoadIcon fall back to requesting the gold image from the image
        // service.
        if (bundled is null)
            return false;
        icon.Texture = bundled;
        icon.Visible = true;
        RelayoutIcon(icon);
        return true;
    }
}
