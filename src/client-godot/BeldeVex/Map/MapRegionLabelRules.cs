/*
 * Decides whether a region name gets a map label and, when the rendered name is too wide for its
 * region, splits it into two lines at a space near the middle. IsHiddenRegionName rejects blank
 * names and names containing any of the listed road words, ignoring case. TryWrap measures text
 * with the Godot font at the given pixel size and calls TrySplitNearMiddle only when wrapping is
 * needed. Whenever TryWrap returns false, its out values still describe the unwrapped single-line
 * label.
 */
using Godot;

namespace BeldeVex.Map;

public static class MapRegionLabelRules
{
    private static readonly string[] HiddenParts = ["Дорога", "Дороге", "Road"];

    public static bool IsHiddenRegionName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return true;

        foreach (string part in HiddenParts)
        {
            if (name.Contains(part, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static bool TryWrap(
        Font font,
        string name,
        float regionWidthPx,
        int fontSizePx,
        out string line1,
        out string line2,
        out float blockWidth)
    {
        line1 = name;
        line2 = "";
        blockWidth = font.GetStringSize(name, HorizontalAlignment.Left, -1, fontSizePx).X;
        // No wrap when the name fits the region with 8 px of slack, or is at most 90 px wide
        // whatever the region; a 120 px name in a 100 px region wraps, an 85 px name never does.
        if (blockWidth <= regionWidthPx + 8f || blockWidth <= 90f)
            return false;

        if (!TrySplitNearMiddle(name, out string left, out string right))
            return false;

        float leftWidth = font.GetStringSize(left, HorizontalAlignment.Left, -1, fontSizePx).X;
        float rightWidth = font.GetStringSize(right, HorizontalAlignment.Left, -1, fontSizePx).X;
        line1 = left;
        line2 = right;
        // A wrapped label is as wide as its wider line.
        blockWidth = Mathf.Max(leftWidth, rightWidth);
        return true;
    }

    private static bool TrySplitNearMiddle(string name, out string left, out string right)
    {
        left = "";
        right = "";
        // Midpoint index of the string; a 13-character name gives 6.0.
        float targetIndex = (name.Length - 1) * 0.5f;
        float best = float.MaxValue;
        int bestSpace = -1;

        for (int i = 0; i < name.Length; i++)
        {
            if (name[i] != ' ')
                continue;
            string a = name[..i].Trim();
            string b = name[(i + 1)..].Trim();
            // Skips spaces that would leave one side empty, such as leading, trailing or doubled
            // spaces.
            if (a.Length == 0 || b.Length == 0)
                continue;
            float distance = Mathf.Abs(i - targetIndex);
            int imbalance = Mathf.Abs(a.Length - b.Length);
            // Distance dominates and imbalance only breaks near-ties: for "Old Mill Town", the
            // space at 3 scores 3006 and the space at 8 scores 2004, so it splits into "Old Mill"
            // / "Town".
            float score = distance * 1000f + imbalance;
            // Strict comparison keeps the earliest space when two scores are equal.
            if (score < best)
            {
                best = score;
                bestSpace = i;
                left = a;
                right = b;
            }
        }

        return bestSpace >= 0;
    }
}
