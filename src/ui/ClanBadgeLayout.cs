using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Where the clan badge sits on a 75×100 avatar and how its three layers are laid out for the
/// member's clan range: 1–3 a rank frame over the clan image, 4 (recruit) the clan image set inside
/// the recruit frame, anything else the clan image alone.
/// </summary>
public static class ClanBadgeLayout
{
    /// <summary>Badge size in unscaled pixels.</summary>
    private const float BadgeSize = 20f;

    /// <summary>Border the recruit frame keeps around the clan image.</summary>
    private const float RecruitFrameInset = 3f;

    private const int RecruitRange = 4;

    /// <summary>Top-left of the badge on the avatar: right edge, under the boss mark.</summary>
    public static readonly Vector2 AvatarBadgePosition = new(54f, 13f);

    /// <summary>Top-left of the 12×12 clan war mark, centred under the badge.</summary>
    public static readonly Vector2 AvatarClanWarPosition = new(58f, 34f);

    public static void ApplyRankLayout(TextureRect clanBase, TextureRect rankOverlay, TextureRect recruitFrame, int clanRange, float scale)
    {
        float size = BadgeSize * scale;
        var slot = new Vector2(size, size);

        Texture2D? rankTexture = clanRange is >= 1 and <= 3 ? PlayerListIconCatalog.GetClanRankOverlay(clanRange) : null;
        Texture2D? recruitTexture = clanRange == RecruitRange ? PlayerListIconCatalog.GetRecruitFrameIcon() : null;

        Place(rankOverlay, Vector2.Zero, slot);
        rankOverlay.Texture = rankTexture;
        rankOverlay.Visible = rankTexture != null;

        Place(recruitFrame, Vector2.Zero, slot);
        recruitFrame.Texture = recruitTexture;
        recruitFrame.Visible = recruitTexture != null;

        if (clanRange != RecruitRange)
        {
            Place(clanBase, Vector2.Zero, slot);
            return;
        }

        // Recruit: the clan image keeps its own aspect inside the frame's opening.
        float inner = Mathf.Max(1f, (BadgeSize - RecruitFrameInset * 2f) * scale);
        var imageSize = new Vector2(inner, inner);
        var native = clanBase.Texture?.GetSize() ?? Vector2.Zero;
        if (native.X > 0f && native.Y > 0f)
        {
            float fit = Mathf.Min(inner / native.X, inner / native.Y);
            imageSize = native * fit;
        }

        Place(clanBase, (slot - imageSize) * 0.5f, imageSize);
    }

    private static void Place(TextureRect rect, Vector2 position, Vector2 size)
    {
        rect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        rect.StretchMode = TextureRect.StretchModeEnum.Scale;
        rect.Position = position;
        rect.CustomMinimumSize = size;
        rect.Size = size;
    }
}
