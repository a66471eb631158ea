/*
 * Shows a wolf-status icon over an avatar, hidden until a status maps to a texture. Bind looks up
 * the icon, records the clan id and sizes and places it by the current visual scale.
 * ApplyVisualScale re-runs that sizing for the held texture, and Clear hides it.
 */
using Godot;
using BeldeVex.UI;

namespace BeldeVex.UI;

/// <summary>
/// Lone-wolf badge anchored at avatar bottom-right (clan-war row when a clan
/// badge is also visible).
/// </summary>
public partial class AvatarWolfStatusOverlay : Control
{
    private TextureRect _icon = null!;

    /// <summary>When a clan badge shares this chip, move the flag off the row.</summary>
    private int _boundClanId;

    private float _visualScale = 1f;

    public AvatarWolfStatusOverlay()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    private void EnsureNodes()
    {
        // The icon is created lazily, and the overlay starts hidden until Bind finds a texture.
        if (_icon != null) return;
        _icon = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        AddChild(_icon, forceReadableName: false, @internal: Node.InternalMode.Disabled);
        Visible = false;
    }

    public void Bind(int wolfStatus, int clanId)
    {
        EnsureNodes();
        var tex = AvatarStatusIconCatalog.GetWolfStatusIcon(wolfStatus);
        if (tex == null)
        {
            Clear();
            return;
        }

        _icon.Texture = tex;
        _boundClanId = clanId;
        ApplyScaledIcon(tex);
        Visible = true;
    }

    public void ApplyVisualScale(float scale)
    {
        // Scales below 0.01, including zero or negatives, are raised to 0.01.
        _visualScale = Mathf.Max(0.01f, scale);
        EnsureNodes();
        if (_icon?.Texture != null) ApplyScaledIcon(_icon.Texture);
    }

    private void ApplyScaledIcon(Texture2D texture)
    {
        float s = _visualScale;
        var size = texture.GetSize() * s;
        // A texture reporting zero width or height keeps the previous icon size.
        if (size.X > 0f && size.Y > 0f)
        {
            _icon.CustomMinimumSize = size;
            _icon.Size = size;
        }

        // A positive clan id selects the clan-war row. For example, scale 2 with no clan gives x =
        // 116 and twice the badge Y.
        Position = _boundClanId > 0
            ? ClanBadgeLayout.AvatarClanWarPosition * s
            : new Vector2(58f, ClanBadgeLayout.AvatarBadgePosition.Y) * s;
    }

    public void Clear()
    {
        if (_icon != null) _icon.Texture = null;
        _boundClanId = 0;
        Visible = false;
    }
}
