/*
 * A quest id and display name offered as a choice; a null name becomes empty.
 */
namespace BeldeVex.Domain;

public sealed class QuestOfferChoice
{
    public uint Id { get; }
    public string Name { get; }

    public QuestOfferChoice(uint id, string name)
    {
        Id = id;
        Name = name ?? "";
    }
}
