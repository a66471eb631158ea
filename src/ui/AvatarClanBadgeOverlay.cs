/*
 * Draws a small clan badge over an avatar: a recruit frame, the clan base image and a rank overlay
 * stacked in one host, plus a clan-war icon, or a pet icon in the badge's place. Bind stores the
 * clan state and requests the clan image asynchronously. A generation counter, bumped by Bind and
 * Clear, discards callbacks from older binds. Child nodes are built on first use, so Bind and
 * ApplyVisualScale work before _Ready. Every size and offset is a base value times the visual
 * scale.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

public partial class AvatarClanBadgeOverlay : Control
{
    private float _visualScale = 1f;
    public void ApplyVisualScale(float scale)
    {
        // Clamped so that zero or negative input still gives positive sizes.
        _visualScale = Mathf.Max(0.01f, scale);
        EnsureNodesReady();
        ApplyScaledMetrics();
        // Reapply the current content layout at the new scale.
        if (_showPet)
            ShowPetIcon();
        else if (_clanId > 0)
            ClanBadgeLayout.ApplyRankLayout(_clanBase, _rankOverlay, _recruitFrame, _clanRange, _visualScale);
    }

    private void ApplyScaledMetrics()
    {
        float scale = _visualScale;
        Position = ClanBadgeLayout.AvatarBadgePosition * scale;
        // At scale 1.5 the 20×33 base becomes 30×49.5. Size is also set so that a smaller scale
        // shrinks the node instead of leaving it at its old size.
        CustomMinimumSize = new Vector2(20f, 33f) * scale;
        Size = CustomMinimumSize;
        if (_badgeHost != null)
        {
            _badgeHost.CustomMinimumSize = new Vector2(20f, 20f) * scale;
            _badgeHost.Size = _badgeHost.CustomMinimumSize;
        }
        if (_clanWarIcon != null)
        {
            // The war icon is a direct child of this control, so its avatar position becomes an
            // offset from the badge position before scaling.
            _clanWarIcon.Position = (ClanBadgeLayout.AvatarClanWarPosition - ClanBadgeLayout.AvatarBadgePosition) * scale;
            _clanWarIcon.CustomMinimumSize = new Vector2(12f, 12f) * scale;
            _clanWarIcon.Size = _clanWarIcon.CustomMinimumSize;
        }
        if (_petIcon != null)
        {
            _petIcon.Position = Vector2.Zero;
            _petIcon.CustomMinimumSize = new Vector2(20f, 20f) * scale;
            _petIcon.Size = _petIcon.CustomMinimumSize;
        }
    }

    private Control _badgeHost;
    private TextureRect _clanBase;
    private TextureRect _rankOverlay;
    private TextureRect _recruitFrame;
    private TextureRect _clanWarIcon;
    private TextureRect _petIcon;
    /// <summary>
    /// Incremented by each Bind and Clear; an image callback compares its captured copy to drop
    /// results for a clan that is no longer bound.
    /// </summary>
    private uint _bindGeneration;
    private int _clanId;
    private int _clanRange;
    private bool _showClanWar;
    private bool _showPet;
    private ClanRegistry _clans;

    public override void _Ready()
    {
        EnsureNodesReady();
        Visible = false;
    }

    public void Bind(ClanRegistry clans, int clanId, int clanRange, bool showClanWar, bool isPet = false)
    {
        EnsureNodesReady();
        _clans = clans;
        _clanId = clanId;
        _clanRange = clanRange;
        _showClanWar = showClanWar;
        _showPet = isPet;
        _bindGeneration++;
        if (isPet)
        {
            ShowPetIcon();
            return;
        }
        // Leaving pet mode: hide the pet icon and restore the clan base that ShowPetIcon hid.
        _petIcon.Visible = false;
        _petIcon.Texture = null;
        _clanBase.Visible = true;
        // A zero or negative id means no clan; Clear hides the overlay and bumps the generation
        // once more.
        if (clanId <= 0)
        {
            Clear();
            return;
        }
        Visible = true;

        ClanBadgeLayout.ApplyRankLayout(_clanBase, _rankOverlay, _recruitFrame, clanRange, _visualScale);
        // The war icon shows only when requested and the catalog returned a texture.
        _clanWarIcon.Texture = showClanWar ? PlayerListIconCatalog.GetClanWarOverlay() : null;
        _clanWarIcon.Visible = showClanWar && _clanWarIcon.Texture != null;

        uint generation = _bindGeneration;
        uint id = (uint)clanId;
        // Without an image service the base keeps whatever texture it had, while the rank layout
        // and war icon are already applied.
        if (ImageService.Instance == null)
            return;
        uint update = clans.GetImageUpdateTime(id);
        ImageService.Instance.RequestClan(id, update, tex =>
        {
            // Drops the result if the node was freed, or if a later Bind or Clear changed the
            // generation while the request was pending.
            if (!GodotObject.IsInstanceValid(this) || generation != _bindGeneration)
                return;
            _clanBase.Texture = tex;
            // Range 4 lays out against the loaded base texture, so reapply it once the texture arrives.
            if (_clanRange == 4)
                ClanBadgeLayout.ApplyRankLayout(_clanBase, _rankOverlay, _recruitFrame, 4, _visualScale);
        });
    }

    private void EnsureNodesReady()
    {
        // Nodes are created together, so _clanBase serves as the marker that the others exist too.
        if (_clanBase != null)
            return;
        MouseFilter = MouseFilterEnum.Ignore;
        _badgeHost = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _clanBase = new TextureRect { MouseFilter = MouseFilterEnum.Ignore };
        _rankOverlay = new TextureRect { MouseFilter = MouseFilterEnum.Ignore };
        _recruitFrame = new TextureRect { MouseFilter = MouseFilterEnum.Ignore };
        // Recruit frame first, then the clan base, then the rank overlay on top.
        _badgeHost.AddChild(_recruitFrame);
        _badgeHost.AddChild(_clanBase);
        _badgeHost.AddChild(_rankOverlay);
        AddChild(_badgeHost);
        _clanWarIcon = new TextureRect { MouseFilter = MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Visible = false };
        AddChild(_clanWarIcon);
        _petIcon = new TextureRect { MouseFilter = MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Visible = false };
        // The pet icon sits at the badge host's origin, so it takes the badge's place.
        _badgeHost.AddChild(_petIcon);
        ApplyScaledMetrics();
    }


    private void ShowPetIcon()
    {
        // Zeroing the clan state makes TryApplyCachedTexture return early until the next Bind.
        _clanId = 0;
        _clanRange = 0;
        _showClanWar = false;
        _clanBase.Texture = null;
        _clanBase.Visible = false;
        _rankOverlay.Texture = null;
        _rankOverlay.Visible = false;
        _recruitFrame.Texture = null;
        _recruitFrame.Visible = false;
        _clanWarIcon.Texture = null;
        _clanWarIcon.Visible = false;
        _petIcon.Texture = AvatarStatusIconCatalog.GetPetIcon();
        _petIcon.Visible = _petIcon.Texture != null;
        Visible = _petIcon.Visible;
        ApplyScaledMetrics();
    }

    /// <summary>Applies an already cached clan texture when the bound clan matches and no base texture is shown yet.</summary>
    public void TryApplyCachedTexture(uint clanId)
    {
        // Returns without change when no clan is bound, the id is zero or different, or the nodes
        // are not built yet.
        if (_clanId <= 0 || clanId == 0 || (int)clanId != _clanId || _clanBase == null)
            return;
        // An already shown texture is kept, so a cached copy never replaces a loaded one.
        if (_clanBase.Texture != null)
            return;
        if (!ImageService.TryGetInstance(out var imageService))
            return;
        if (!imageService.TryGetCachedTexture(ImageCategory.Clans, clanId, out var tex) || tex == null)
            return;
        _clanBase.Texture = tex;
        if (_clanRange == 4)
            ClanBadgeLayout.ApplyRankLayout(_clanBase, _rankOverlay, _recruitFrame, 4, _visualScale);
    }

    public void Clear()
    {
        _bindGeneration++;
        _clanId = 0;
        _clanRange = 0;
        _showClanWar = false;
        _showPet = false;
        _clans = null;
        Visible = false;
        if (_clanBase == null)
            return;
        _clanBase.Texture = null;
        _rankOverlay.Texture = null;
        _recruitFrame.Texture = null;
        _clanWarIcon.Texture = null;
        _clanWarIcon.Visible = false;
        _petIcon.Texture = null;
        _petIcon.Visible = false;
    }


    /// <summary>
    /// Range 4 never shows the war icon; the registry is consulted only when the first two checks
    /// pass.
    /// </summary>
    public static bool ShouldShowClanWar(int clanId, int clanRange, ClanRegistry clans)
        => clanId > 0 && clanRange != 4 && clans.IsClanAtWar((uint)clanId);
}
