using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Shared native popup shell: same <see cref="UIMetrics"/>, colors and close button as
/// <see cref="SlidePanelShell"/>, without edge-swipe / right-slide presentation.
/// </summary>
public partial class PopupFrameShell : SlidePanelShell
{
}
