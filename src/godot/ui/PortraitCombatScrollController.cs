/*
 * Keeps the combat scroll content pinned at the origin and places the map overlay as a fixed
 * rectangle at the left. The offset, animation and chat-scroll properties are constants, the bind
 * methods do nothing, and both sync methods only reset the content and reapply the overlay. The
 * overlay is not moved until SetMapOverlayMetrics supplies a positive map height.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Sticky combat: scroll content stays fixed; keeps the map overlay positioned under the map section.
/// </summary>
public sealed class PortraitCombatScrollController
{
    private readonly Control _scrollContent;
    private readonly Control _overlayRight;
    private float _mapSectionHeight;
    private float _overlayWidth;
    private float _overlayTop;

    public PortraitCombatScrollController(Control scrollContent, Control overlayRight)
    {
        _scrollContent = scrollContent;
        _overlayRight = overlayRight;
    }

    public float CurrentOffset => 0f;

    public bool IsAnimating => false;

    public bool UserChatScrolled => false;

    public void SetMapOverlayMetrics(float width, float mapHeight, float top = 0f)
    {
        _overlayWidth = width;
        _mapSectionHeight = mapHeight;
        _overlayTop = top;
        ApplyOverlayOffset();
    }

    public void BindCombatState()
    {
    }

    public void UnbindCombatState()
    {
    }

    /// <summary>
    /// All three parameters are ignored; the result is the same for any arguments.
    /// </summary>
    public void SyncImmediate(float offset, bool inCombat = false, bool animate = false)
    {
        ResetScrollContent();
        ApplyOverlayOffset();
    }

    public void SyncLayout(float combatOffset, bool inCombat)
    {
        SyncImmediate(0f, inCombat);
    }

    private void ResetScrollContent()
    {
        if (!GodotObject.IsInstanceValid(_scrollContent))
        {
            return;
        }

        _scrollContent.Position = Vector2.Zero;
    }

    private void ApplyOverlayOffset()
    {
        // With no positive map height yet, the overlay keeps its current placement.
        if (!GodotObject.IsInstanceValid(_overlayRight) || _mapSectionHeight <= 0f)
        {
            return;
        }

        // Offsets are discarded and set explicitly. For example, width 332, height 219 and top 10
        // place the overlay over x 0–332 and y 10–229.
        _overlayRight.SetAnchorsPreset(Control.LayoutPreset.TopLeft, keepOffsets: false);
        _overlayRight.OffsetLeft = 0f;
        _overlayRight.OffsetTop = _overlayTop;
        _overlayRight.OffsetRight = _overlayWidth;
        _overlayRight.OffsetBottom = _overlayTop + _mapSectionHeight;
    }
}
