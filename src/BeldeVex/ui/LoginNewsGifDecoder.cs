using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Bridges the login-news GIF path to the standalone GIF decoder so news panels can use
/// the same playback backend as the standard window UI.
/// </summary>
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Migrated original client declarations.")]
[SuppressMessage("CodeQuality", "IDE0079", Justification = "Compatibility suppressions migrated from the original project.")]
internal static class LoginNewsGifDecoder
{
    public static SpriteFrames? TryCreateSpriteFrames(byte[] fileBytes)
    {
        return GifAnimationDecoder.TryCreateSpriteFrames(fileBytes);
    }
}
