/*
 * Arranges the board's Control children into a grid of fixed card-sized cells, with the column
 * count derived from the panel width, and re-runs the layout whenever the panel is resized. Nodes
 * that are not Controls are skipped and take no cell. After placing the cards, it sets the minimum
 * height to the grid's total height so a parent container can size or scroll it.
 */
using System;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

/// <summary>Grid that packs pet cards into rows sized to the panel width.</summary>
public partial class PetCardBoard : Control
{
    private const float Gap = 6f;

    public PetCardBoard()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            LayoutCards();
        }
    }

    /// <summary>Re-pack children into a grid sized to this panel.</summary>
    public void LayoutCards()
    {
        float panelW = Size.X;
        if (panelW < PetCardView.CardWidth)
        {
            panelW = PetCardView.CardWidth;
        }

        float cellW = PetCardView.CardWidth + Gap;
        // Adding one Gap to the width lets the last column fit without a trailing gap; for a 240
        // px panel, (240 + 6) / 81 = 3.03, so 3 columns, and the minimum of 1 covers narrow
        // panels.
        int cols = Math.Max(1, (int)((panelW + Gap) / cellW));
        int idx = 0;
        foreach (Node child in GetChildren())
        {
            if (child is not Control card)
            {
                continue;
            }

            int col = idx % cols;
            int row = idx / cols;
            card.Position = new Vector2(col * cellW, row * (PetCardView.CardHeight + Gap));
            card.Size = new Vector2(PetCardView.CardWidth, PetCardView.CardHeight);
            idx++;
        }

        // Ceiling division, so 7 cards in 3 columns give 3 rows and a height of 3 * 100 + 2 * 6 =
        // 312.
        int rows = idx == 0 ? 0 : (idx + cols - 1) / cols;
        float height = rows == 0
            ? 0f
            : rows * PetCardView.CardHeight + Math.Max(0, rows - 1) * Gap;
        CustomMinimumSize = new Vector2(0f, height);
    }
}
