using Godot;

namespace BeldeVex.UI;

/// <summary>Macro label reporting zero minimum size so quick-access cells stay fixed-size.</summary>
internal sealed partial class QuickAccessMacroCaption : Label
{
    public override Vector2 _GetMinimumSize() => Vector2.Zero;
}
