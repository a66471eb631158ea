/*
 * A named skill macro: an icon index clamped to 1–16 when constructed, and an ordered list of
 * spell ids that SkillMacroRunner steps through.
 */
using System.Collections.Generic;

namespace BeldeVex.Domain;

public sealed class SkillMacro
{
    private const int DefaultIconIndex = 1;

    public string Name { get; }
    public int IconIndex { get; set; }
    public List<uint> SpellIds { get; } = new();

    public SkillMacro(string name, int iconIndex = DefaultIconIndex)
    {
        Name = name;
        IconIndex = ClampIconIndex(iconIndex);
    }

    /// <summary>
    /// Values below 1 fall back to 1 and values above 16 become 16, so 0 gives 1 and 20 gives 16.
    /// The IconIndex setter does not clamp.
    /// </summary>
    public static int ClampIconIndex(int iconIndex)
    {
        const int minIconIndex = 1;
        const int maxIconIndex = 16;
        return iconIndex < minIconIndex ? DefaultIconIndex : iconIndex > maxIconIndex ? maxIconIndex : iconIndex;
    }
}
