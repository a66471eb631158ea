/*
 * Holds 10 pages of 9 quick-access slots, each filled with QuickAccessEntry.Empty at construction,
 * plus the current page number.
 */
namespace BeldeVex.Domain;

public sealed class QuickAccessState
{
    public const int PageCount = 10;
    public const int SlotsPerPage = 9;
    public const int GridColumns = 3;
    public const int GridRows = 3;

    public int CurrentPage { get; set; }

    public QuickAccessEntry[][] Slots { get; } = new QuickAccessEntry[PageCount][];

    public QuickAccessState()
    {
        for (int i = 0; i < PageCount; i++)
        {
            Slots[i] = new QuickAccessEntry[SlotsPerPage];
            for (int j = 0; j < SlotsPerPage; j++)
                Slots[i][j] = QuickAccessEntry.Empty;
        }
    }

    /// <summary>
    /// Neither accessor checks bounds: a page outside 0..9 or a slot outside 0..8 throws from the
    /// array access.
    /// </summary>
    public QuickAccessEntry GetSlot(int page, int slotIndex) => Slots[page][slotIndex];

    public void SetSlot(int page, int slotIndex, QuickAccessEntry entry) => Slots[page][slotIndex] = entry;
}
