using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Figma design-space sizes for replaced forms (1536×1024 node coordinates).
/// </summary>
public static class FormMetrics
{
    // Figma text_input: 276 × 46
    public const float TextInputDesignWidth = 276f;
    public const float TextInputDesignHeight = 46f;

    // Figma dropdown_button: 30 × 30; toggle icons: 29 × 29
    public const float DropdownButtonDesignSize = 30f;
    public const float ToggleIconDesignSize = 29f;

    // Figma dropdown_container: 279 × 101
    public const float DropdownContainerDesignWidth = 279f;
    public const float DropdownContainerDesignHeight = 101f;

    public const float TextInputDefaultHeight = 46f;
    public const float TextInputHorizontalPadding = 12f;
    public const float ToggleIconGap = 10f;
    public const float DropdownContainerMargin = 12f;

    // Gap between the dropdown button and the right edge of the option row.
    public const float DropdownButtonRightInset = 14f;

    // Dropdown button uses this HTML fraction of option height, even when the wide option row is stretched.
    // 30 / 46 ≈ 0.6522 → 22pt on a 34pt HTML option row, 30pt on Figma's 46pt row.
    public static float ComputeDropdownButtonSize(float fieldHeight) => fieldHeight * (DropdownButtonDesignSize / TextInputDesignHeight);

    public static Vector2 ComputeDropdownButtonPosition(Vector2 fieldSize, float buttonSize) => new(
        Mathf.Max(0f, fieldSize.X - buttonSize - DropdownButtonRightInset),
        (fieldSize.Y - buttonSize) * 0.5f);
}
