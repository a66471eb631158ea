/*
 * Draws up to nine small status icons over a player avatar, each a child TextureRect that the
 * overlay creates once. Bind copies an AvatarMarks value, picks a texture for each mark from the
 * icon catalogs and shows only the icons that got one. Layout then places them in native, unscaled
 * avatar pixels multiplied by the visual scale. ApplyVisualScale only redoes the layout, so it can
 * be called repeatedly without reloading textures. The overlay stays hidden until at least one
 * icon is shown, and it ignores the mouse so clicks reach the avatar below.
 */
using Godot;
using System.Runtime.CompilerServices;
using Godot.Bridge;
using Godot.NativeInterop;
using BeldeVex.Domain;

namespace BeldeVex.UI;

/// <summary>
/// Overlay marques sur avatar (tailles natives Mir2) ; scale visuel du panneau.
/// </summary>
public partial class AvatarMarksOverlay : Control
{
    /// <summary>
    /// Vertical distance in native pixels between consecutive icons of the left column.
    /// </summary>
    public const int LeftStep = 11;

    public const int SmallIconSize = 11;

    /// <summary>
    /// Positions in native pixels of the 100×100 avatar; every placement multiplies them by
    /// _visualScale.
    /// </summary>
    public static readonly Vector2 LeftOrigin = new(1, 1);

    public static readonly Vector2 BossPosition = new(63, 1);

    public static readonly Vector2 BloodPosition = new(63, 88);

    /// <summary>
    /// Multiplier applied to every position and size; ApplyVisualScale keeps it at 0.01 or more.
    /// </summary>
    private float _visualScale = 1f;

    private TextureRect _groupTarget;
    private TextureRect _solo;
    private TextureRect _religion;
    private TextureRect _leader;
    private TextureRect _tranked;
    private TextureRect _shield;
    private TextureRect _boss;
    private TextureRect _blood;
    private TextureRect _mode;

    private AvatarMarks _marks;
    /// <summary>
    /// Set once EnsureNodes has created the icons; Layout and Clear check it so they never touch
    /// null fields.
    /// </summary>
    private bool _nodesReady;

    public override void _Ready()
    {
        EnsureNodes();
    }

    public void Bind(AvatarMarks marks)
    {
        // Bind can run before _Ready, so the icons are created here if needed before ApplyTextures
        // writes to them.
        EnsureNodes();
        _marks = marks;
        // Textures come first because Layout reads each icon's Visible and Texture, which
        // ApplyTextures sets.
        ApplyTextures();
        Layout();
    }

    public void ApplyVisualScale(float scale)
    {
        // A zero or negative scale becomes 0.01 so the icons keep a nonzero size; for example, 0
        // gives 0.01 and 1.5 stays 1.5.
        _visualScale = Mathf.Max(0.01f, scale);
        EnsureNodes();
        Layout();
    }

    public void Clear()
    {
        _marks = default;
        // Before the icons exist there is nothing to hide.
        if (!_nodesReady)
        {
            return;
        }

        HideAll();
        Visible = false;
    }

    private void EnsureNodes()
    {
        if (_nodesReady)
        {
            return;
        }

        // Runs only once; the overlay covers its parent and lets mouse events pass through.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _groupTarget = CreateIcon();
        _solo = CreateIcon();
        _religion = CreateIcon();
        _leader = CreateIcon();
        _tranked = CreateIcon();
        _shield = CreateIcon();
        _boss = CreateIcon();
        _blood = CreateIcon();
        _mode = CreateIcon();

        _nodesReady = true;
        // Stays hidden until ApplyTextures finds at least one mark to show.
        Visible = false;
    }

    private TextureRect CreateIcon()
    {
        // IgnoreSize lets Layout set any size regardless of the texture's dimensions, while
        // KeepAspectCentered fits the texture inside that size.
        var icon = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Visible = false,
        };
        AddChild(icon);
        return icon;
    }

    private void ApplyTextures()
    {
        SetIcon(_groupTarget, _marks.GroupTarget ? AvatarStatusIconCatalog.GetGroupTargetIcon() : null);
        SetIcon(_solo, AvatarStatusIconCatalog.GetSoloPrepareIcon(_marks.SoloPrepare));
        SetIcon(_religion, AvatarStatusIconCatalog.GetReligionIcon(_marks.Religion));
        SetIcon(_leader, _marks.GroupLeader ? PlayerListIconCatalog.GetGroupLeaderIcon() : null);
        SetIcon(_tranked, _marks.Tranked ? AvatarStatusIconCatalog.GetTrankedIcon() : null);
        SetIcon(_shield, _marks.Shield ? AvatarStatusIconCatalog.GetShieldIcon() : null);
        SetIcon(_boss, AvatarStatusIconCatalog.GetBossTypeIcon(_marks.BossType));
        SetIcon(_blood, _marks.Outlaw ? AvatarStatusIconCatalog.GetOutlawIcon() : null);
        SetIcon(_mode, _marks.ShowMode ? AvatarStatusIconCatalog.GetUserModeIcon(_marks.Mode) : null);
        // The whole overlay is hidden when no mark produced a texture.
        Visible = AnyVisible();
    }

    private static void SetIcon(TextureRect icon, Texture2D texture)
    {
        icon.Texture = texture;
        // A null texture means the mark is absent, so the icon hides and PlaceFixed later skips
        // it.
        icon.Visible = texture != null;
    }

    private bool AnyVisible()
    {
        return _groupTarget.Visible
            || _solo.Visible
            || _religion.Visible
            || _leader.Visible
            || _tranked.Visible
            || _shield.Visible
            || _boss.Visible
            || _blood.Visible
            || _mode.Visible;
    }

    private void HideAll()
    {
        SetIcon(_groupTarget, null);
        SetIcon(_solo, null);
        SetIcon(_religion, null);
        SetIcon(_leader, null);
        SetIcon(_tranked, null);
        SetIcon(_shield, null);
        SetIcon(_boss, null);
        SetIcon(_blood, null);
        SetIcon(_mode, null);
    }

    private void Layout()
    {
        if (!_nodesReady)
        {
            return;
        }

        float scale = _visualScale;

        // The group target and solo icons sit at the top-left corner at their texture's own size;
        // NativeSize returns zero when there is no usable texture, and PlaceFixed skips a zero
        // size.
        PlaceFixed(_groupTarget, Vector2.Zero, NativeSize(_groupTarget), scale);
        PlaceFixed(_solo, Vector2.Zero, NativeSize(_solo), scale);

        // Avatar 100×100 : colonne gauche à y=1 pas de 11 (religion, meneur, téranché, bouclier).
        float y = LeftOrigin.Y;
        // Each call returns the y for the next icon, so hidden icons leave no gap: with religion
        // hidden and leader and tranked shown, leader goes to y=1 and tranked to y=12.
        y = PlaceColumn(_religion, y, scale);
        y = PlaceColumn(_leader, y, scale);
        y = PlaceColumn(_tranked, y, scale);
        PlaceColumn(_shield, y, scale);

        PlaceFixed(_boss, BossPosition, new Vector2(SmallIconSize, SmallIconSize), scale);
        PlaceFixed(_blood, BloodPosition, new Vector2(SmallIconSize, SmallIconSize), scale);
        PlaceMode(scale);
    }

    /// <summary>Empile verticalement en colonne gauche : une icône visible avance le y de 11px, sinon l'espace est libéré.</summary>
    private float PlaceColumn(TextureRect icon, float y, float scale)
    {
        PlaceFixed(icon, new Vector2(LeftOrigin.X, y), new Vector2(SmallIconSize, SmallIconSize), scale);
        // Hidden icons pass through PlaceFixed without being moved and do not advance y.
        return icon.Visible ? y + LeftStep : y;
    }

    /// <summary>Mode aligné bas-gauche 100×100 (y = 100 − hauteur native, 11px par défaut).</summary>
    private void PlaceMode(float scale)
    {
        // Nothing to place when the mode mark is off or has no texture.
        if (!_mode.Visible || _mode.Texture == null)
        {
            return;
        }

        Vector2 nativeSize = _mode.Texture.GetSize();
        if (nativeSize.X <= 0 || nativeSize.Y <= 0)
        {
            // A texture with no usable size falls back to 11×11, which puts it at y=89.
            nativeSize = new Vector2(SmallIconSize, SmallIconSize);
        }

        // Bottom-aligned on the 100-pixel avatar: a texture 16 pixels tall lands at y=84, and at
        // scale 2 that becomes y=168 with a height of 32.
        PlaceFixed(_mode, new Vector2(0, 100 - nativeSize.Y), nativeSize, scale);
    }

    private static Vector2 NativeSize(TextureRect icon)
    {
        if (icon.Texture == null)
        {
            return Vector2.Zero;
        }

        Vector2 size = icon.Texture.GetSize();
        // A zero or negative size counts as no texture, so the caller skips placement.
        return size.X > 0 && size.Y > 0 ? size : Vector2.Zero;
    }

    private static void PlaceFixed(TextureRect icon, Vector2 origin, Vector2 size, float scale)
    {
        // Hidden icons and empty sizes keep their previous position and size.
        if (!icon.Visible || size.X <= 0 || size.Y <= 0)
        {
            return;
        }

        // Origin and size scale together: BossPosition (63,1) at scale 2 gives position (126,2)
        // and size 22×22.
        icon.Position = origin * scale;
        icon.CustomMinimumSize = size * scale;
        // Size follows the new minimum so the rect is not left larger from an earlier, bigger
        // scale.
        icon.Size = icon.CustomMinimumSize;
    }
}
