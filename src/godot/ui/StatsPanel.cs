/*
 * Builds a scrollable table of the player's stats, with one header row and grouped data rows, and
 * fills it from the world's server stat snapshot. _Ready builds every label once, subscribes to
 * player and locale changes, and then fills the table. A player change rewrites only the values,
 * while a locale change also re-translates the header and stat names. Each data row keeps its
 * labels in a StatRowView so that refreshes can update text and colour in place without rebuilding
 * the node tree.
 */
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;

namespace BeldeVex.UI;

public partial class StatsPanel : Control
{
    /// <summary>
    /// Holds the seven labels of one data row in column order, along with the stat id to read and
    /// the locale key of its name. StatId is mutable because the minimum magic damage row can
    /// switch ids on each refresh.
    /// </summary>
    private sealed class StatRowView
    {
        public int StatId;
        public Label? Name;
        public Label? Base;
        public Label? Guild;
        public Label? Equip;
        public Label? Magic;
        public Label? Present;
        public Label? Total;
        /// <summary>
        /// Kept so RefreshLocalizedCaptions can re-translate the name label when the locale
        /// changes.
        /// </summary>
        public string NameKey = "";
    }

    private WorldState _world = null!;
    /// <summary>
    /// Data rows in creation order, which is also the order they appear on screen.
    /// </summary>
    private readonly System.Collections.Generic.List<StatRowView> _rows = new();
    /// <summary>
    /// Header labels in column order; the first one added is treated as the name column.
    /// </summary>
    private readonly System.Collections.Generic.List<Label> _headerLabels = new();
    /// <summary>
    /// Set while building to the row created for stat 24, so RefreshValues can change which stat
    /// that row shows.
    /// </summary>
    private StatRowView? _minMDamRow;
    /// <summary>
    /// Counts data rows across all sections, not per section, so the stripes keep alternating past
    /// each section gap.
    /// </summary>
    private int _stripeIndex;

    private const int NameFontSize = 13;
    private const int ValueFontSize = 14;
    private const int HeaderFontSize = 12;
    private const float RowMinHeight = 26f;
    private const float HeaderMinHeight = 38f;
    private const float NameColumnMinWidth = 150f;
    private const float SectionGap = 6f;
    private const int ContentMargin = 6;
    private const int CellPadX = 3;

    private static readonly Color NeutralColor = new(0.92f, 0.88f, 0.78f, 1f);
    private static readonly Color HeaderTextColor = new(0.86f, 0.78f, 0.52f, 1f);
    private static readonly Color BonusColor = new(0.18f, 0.72f, 0.22f, 1f);
    private static readonly Color PenaltyColor = new(0.82f, 0.18f, 0.10f, 1f);
    private static readonly Color HeaderStripe = new(0.28f, 0.24f, 0.18f, 0.72f);
    private static readonly Color OddStripe = new(0.22f, 0.19f, 0.14f, 0.42f);
    private static readonly Color EvenStripe = new(0.12f, 0.10f, 0.08f, 0.22f);
    private static readonly Color RowLine = new(0.48f, 0.40f, 0.28f, 0.38f);
    private static readonly Color HeaderLine = new(0.62f, 0.52f, 0.34f, 0.70f);

    public override void _Ready()
    {
        _world = GameSession.Instance.World;
        SetAnchorsPreset(Control.LayoutPreset.FullRect);
        ClipContents = true;
        BuildUi();
        _world.PlayerChanged += OnPlayerChanged;
        GameLocale.Instance.LocaleChanged += OnLocaleChanged;
        // Runs after BuildUi because it writes into the labels that BuildUi creates.
        RefreshAll();
    }

    public override void _ExitTree()
    {
        // Both handlers are removed here because the world and locale objects can outlive this
        // panel.
        if (_world != null)
            _world.PlayerChanged -= OnPlayerChanged;
        if (GameLocale.Instance != null)
            GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
    }

    /// <summary>
    /// Stat changes leave the names alone, so only the numbers are rewritten.
    /// </summary>
    private void OnPlayerChanged() => RefreshValues();

    private void OnLocaleChanged() => RefreshAll();

    /// <summary>
    /// The node tree is root VBox, then DragPanScroll, then MarginContainer, then a body VBox with
    /// separation 0, so rows touch and only their bottom border lines divide them.
    /// </summary>
    private void BuildUi()
    {
        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 0);
        AddChild(root);

        var scroll = new DragPanScroll
        {
            ShowScrollbar = true,
            PanOverChildContent = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        root.AddChild(scroll);

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        margin.AddThemeConstantOverride("margin_left", ContentMargin);
        margin.AddThemeConstantOverride("margin_right", ContentMargin);
        margin.AddThemeConstantOverride("margin_top", ContentMargin);
        margin.AddThemeConstantOverride("margin_bottom", ContentMargin);
        scroll.AddChild(margin);

        var body = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        body.AddThemeConstantOverride("separation", 0);
        margin.AddChild(body);

        body.AddChild(BuildHeaderRow());
        // Starting at 0 makes the first data row use the even stripe.
        _stripeIndex = 0;

        // Stat ids are paired with locale keys; ids are not in sequence, for example max damage
        // uses 18 and sits right after min damage, which uses 5.
        AddSection(body,
            (1, "STATS_CON"),
            (2, "STATS_STR"),
            (3, "STATS_DEX"),
            (4, "STATS_INT"));
        AddSectionGap(body);
        AddSection(body,
            (5, "STATS_MIN_DAM"),
            (18, "STATS_MAX_DAM"),
            (6, "STATS_ABS"));
        AddSectionGap(body);
        AddSection(body,
            (7, "STATS_CHTH"),
            (8, "STATS_AC"));
        AddSectionGap(body);
        AddSection(body,
            (9, "STATS_CHTC"),
            (24, "STATS_MIN_MDAM"),
            (25, "STATS_MAX_MDAM"));
        AddSectionGap(body);
        AddSection(body,
            (11, "STATS_HP"),
            (12, "STATS_MP"));
        AddSectionGap(body);
        AddSection(body,
            (13, "STATS_HP_REGEN"),
            (14, "STATS_MP_REGEN"));
        AddSectionGap(body);
        AddSection(body,
            (15, "STATS_FIRE_RESIST"),
            (16, "STATS_COLD_RESIST"),
            (17, "STATS_LIGHT_RESIST"));
    }

    /// <summary>
    /// The cells are added in the same column order AddDataRow uses, so each header sits above its
    /// values.
    /// </summary>
    private Control BuildHeaderRow()
    {
        var panel = CreateStripePanel(HeaderStripe, HeaderLine, HeaderMinHeight);
        var row = CreateRowBox();
        panel.AddChild(row);

        // The name column has no caption, so its key is left empty.
        AddHeaderCell(row, "");
        AddHeaderCell(row, "STATS_COL_BASE");
        AddHeaderCell(row, "STATS_COL_GUILD");
        AddHeaderCell(row, "STATS_COL_EQ");
        AddHeaderCell(row, "STATS_COL_MAGIC");
        AddHeaderCell(row, "STATS_COL_PRESENTS");
        AddHeaderCell(row, "STATS_COL_TOTAL");
        return panel;
    }

    private void AddHeaderCell(HBoxContainer row, string localeKey)
    {
        // Reading the count before the Add below makes only the first header cell take the
        // fixed-width name-column flags.
        bool nameColumn = _headerLabels.Count == 0;
        var label = CreateCell(HeaderFontSize, HorizontalAlignment.Center, HeaderMinHeight);
        label.Text = string.IsNullOrEmpty(localeKey) ? "" : GameLocale.Tr(localeKey);
        label.AddThemeColorOverride("font_color", HeaderTextColor);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.ClipText = false;
        ApplyColumnFlags(label, nameColumn);
        // The locale key is stored on the label so captions can be re-translated later without a
        // separate key list.
        label.SetMeta("locale_key", localeKey);
        _headerLabels.Add(label);
        row.AddChild(label);
    }

    /// <summary>
    /// Each spec gets its stripe from the running _stripeIndex. For example, CON through INT take
    /// indices 0 to 3 (even, odd, even, odd), and MIN_DAM continues at 4, which is even.
    /// </summary>
    private void AddSection(VBoxContainer body, params (int statId, string nameKey)[] specs)
    {
        foreach (var spec in specs)
        {
            bool odd = _stripeIndex % 2 == 1;
            var row = AddDataRow(body, spec.statId, spec.nameKey, odd);
            _rows.Add(row);
            if (spec.statId == 24)
                _minMDamRow = row;
            _stripeIndex++;
        }
    }

    private static void AddSectionGap(VBoxContainer body)
    {
        body.AddChild(new Control
        {
            CustomMinimumSize = new Vector2(0f, SectionGap),
        });
    }

    /// <summary>
    /// Children are added in the order name, base, guild, equip, magic, present, total, matching
    /// the header.
    /// </summary>
    private StatRowView AddDataRow(VBoxContainer body, int statId, string nameKey, bool odd)
    {
        var panel = CreateStripePanel(odd ? OddStripe : EvenStripe, RowLine, RowMinHeight);
        var row = CreateRowBox();
        panel.AddChild(row);
        var view = new StatRowView
        {
            StatId = statId,
            NameKey = nameKey,
            Name = CreateNameLabel(nameKey),
            Base = CreateValueLabel(),
            Guild = CreateValueLabel(),
            Equip = CreateValueLabel(),
            Magic = CreateValueLabel(),
            Present = CreateValueLabel(),
            Total = CreateValueLabel(),
        };
        row.AddChild(view.Name);
        row.AddChild(view.Base);
        row.AddChild(view.Guild);
        row.AddChild(view.Equip);
        row.AddChild(view.Magic);
        row.AddChild(view.Present);
        row.AddChild(view.Total);
        body.AddChild(panel);
        return view;
    }

    /// <summary>
    /// The one-pixel bottom border on the StyleBoxFlat is the line under each row. The panel
    /// ignores mouse input so it does not consume pointer events over the rows.
    /// </summary>
    private static PanelContainer CreateStripePanel(Color fill, Color line, float minHeight)
    {
        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, minHeight),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = line,
            BorderWidthBottom = 1,
            ContentMarginLeft = CellPadX,
            ContentMarginRight = CellPadX,
            ContentMarginTop = 2,
            ContentMarginBottom = 2,
        });
        return panel;
    }

    private static HBoxContainer CreateRowBox()
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation", 4);
        return row;
    }

    /// <summary>
    /// Header and data cells share these flags so their columns line up. The name column keeps a
    /// 150 px minimum and stretch ratio 0, and every other column expands with ratio 1, so the six
    /// value columns split the remaining width evenly.
    /// </summary>
    private static void ApplyColumnFlags(Label label, bool nameColumn)
    {
        if (nameColumn)
        {
            label.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            label.CustomMinimumSize = new Vector2(NameColumnMinWidth, label.CustomMinimumSize.Y);
            label.SizeFlagsStretchRatio = 0f;
        }
        else
        {
            label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            label.SizeFlagsStretchRatio = 1f;
        }
    }

    private Label CreateNameLabel(string localeKey)
    {
        var label = CreateCell(NameFontSize, HorizontalAlignment.Right, RowMinHeight);
        label.Text = GameLocale.Tr(localeKey);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.ClipText = false;
        ApplyColumnFlags(label, nameColumn: true);
        return label;
    }

    /// <summary>
    /// Shows "-" until the first refresh writes a value.
    /// </summary>
    private static Label CreateValueLabel()
    {
        var label = CreateCell(ValueFontSize, HorizontalAlignment.Center, RowMinHeight);
        label.Text = "-";
        ApplyColumnFlags(label, nameColumn: false);
        return label;
    }

    /// <summary>
    /// Every cell starts in the neutral colour; header, bonus and penalty colours are applied
    /// afterwards as overrides.
    /// </summary>
    private static Label CreateCell(int fontSize, HorizontalAlignment align, float minHeight)
    {
        var label = new Label
        {
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            CustomMinimumSize = new Vector2(0f, minHeight),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", NeutralColor);
        return label;
    }

    private void RefreshAll()
    {
        RefreshLocalizedCaptions();
        RefreshValues();
    }

    private void RefreshLocalizedCaptions()
    {
        foreach (var label in _headerLabels)
        {
            // A label with no stored key, or an empty one, stays blank, as the name-column header
            // does.
            var key = label.HasMeta("locale_key")
                ? label.GetMeta("locale_key").AsString()
                : "";
            label.Text = string.IsNullOrEmpty(key) ? "" : GameLocale.Tr(key);
        }

        foreach (var row in _rows)
            row.Name!.Text = GameLocale.Tr(row.NameKey);
    }

    /// <summary>
    /// The snapshot is read from the world on each call, so the panel keeps no copy of stat values.
    /// </summary>
    private void RefreshValues()
    {
        var snap = _world.Player.ServerStats;
        // If the snapshot has no stat 24, the minimum magic damage row reads stat 10 instead; this
        // check is made again on every refresh, so the row can switch back.
        if (_minMDamRow != null)
            _minMDamRow.StatId = snap.Has(24) ? 24 : 10;

        foreach (var row in _rows)
            PutSimple(row, snap);
    }

    private static void PutSimple(StatRowView row, ServerStatSnapshot snapshot)
    {
        // A stat missing from the snapshot shows "-" in every value column. The coloured columns
        // are reset to neutral so a colour left over from an earlier bonus does not stay visible.
        if (!snapshot.Has(row.StatId))
        {
            row.Base!.Text = "-";
            row.Guild!.Text = "-";
            row.Equip!.Text = "-";
            row.Magic!.Text = "-";
            row.Present!.Text = "-";
            row.Total!.Text = "-";
            ApplyBonusColor(row.Magic!, 0);
            ApplyBonusColor(row.Total!, 0);
            ApplyBonusColor(row.Present!, 0);
            return;
        }

        var value = snapshot.Get(row.StatId);
        row.Base!.Text = FormatPlain(value.Base);
        row.Guild!.Text = FormatPlain(value.Guild);
        row.Equip!.Text = FormatPlain(value.Equip);
        row.Magic!.Text = FormatSigned(value.Magic);
        row.Present!.Text = FormatSigned(value.Present);
        row.Total!.Text = FormatTotal(value.Total);
        // The colour follows the sign of the value; for example, Magic 5 is shown as "+5" in
        // green.
        ApplyBonusColor(row.Magic!, value.Magic);
        ApplyBonusColor(row.Total!, value.Magic);
        ApplyBonusColor(row.Present!, value.Present);

        // These three columns always use the neutral colour.
        row.Base!.AddThemeColorOverride("font_color", NeutralColor);
        row.Guild!.AddThemeColorOverride("font_color", NeutralColor);
        row.Equip!.AddThemeColorOverride("font_color", NeutralColor);
    }

    /// <summary>
    /// Zero is shown as "-", so for example a Guild value of 0 shows "-" and a value of 12 shows
    /// "12".
    /// </summary>
    private static string FormatPlain(int value) => value == 0 ? "-" : value.ToString();

    /// <summary>
    /// For example, 3 becomes "+3", -2 becomes "-2" through the default ToString, and 0 becomes
    /// "-".
    /// </summary>
    private static string FormatSigned(int value)
    {
        if (value == 0)
            return "-";
        return value > 0 ? $"+{value}" : value.ToString();
    }

    /// <summary>
    /// Unlike the other columns, a total of 0 is shown as "0".
    /// </summary>
    private static string FormatTotal(int value) => value.ToString();

    /// <summary>
    /// Each call replaces the earlier font_color override, so a zero value must pass through here
    /// to clear an old green or red.
    /// </summary>
    private static void ApplyBonusColor(Label label, int value)
    {
        Color color = NeutralColor;
        if (value > 0)
            color = BonusColor;
        else if (value < 0)
            color = PenaltyColor;
        label.AddThemeColorOverride("font_color", color);
    }
}
