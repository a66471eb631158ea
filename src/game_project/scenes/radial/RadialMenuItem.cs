using System;

using Godot;

namespace BeldeVex.Scenes.Radial;

/// <summary>
/// One wedge action. The art is a PNG under res://assets/ui/radial/{IconId}.png;
/// ids and expected paths live in <see cref="RadialMenuIconCatalog"/>. A missing
/// PNG simply skips the icon — there is no fallback image.
/// </summary>
public readonly struct RadialMenuItem
{
    public RadialMenuItem(string iconId, string? hint = null, Action? onActivated = null)
    {
        IconId = iconId;
        Hint = hint;
        OnActivated = onActivated;
    }

    public string IconId { get; init; }

    public string? Hint { get; init; }

    public Action? OnActivated { get; init; }

    /// <summary>
    /// Optional second sector icon. When set, the primary icon draws on the upper half of
    /// the wedge and <see cref="SecondaryIconId"/> on the lower half; a cutoff line splits them.
    /// </summary>
    public string? SecondaryIconId { get; init; }

    /// <summary>Tooltip / hover line for the secondary (lower-half) icon.</summary>
    public string? SecondaryHint { get; init; }

    /// <summary>Fires when the player clicks the lower-half sector.</summary>
    public Action? OnSecondaryActivated { get; init; }

    public bool IsDualRow => OnSecondaryActivated is not null;
}
