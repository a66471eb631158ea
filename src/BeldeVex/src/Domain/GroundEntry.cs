namespace BeldeVex.Domain
{
    public sealed class GroundEntry
    {
        public int Id { get; init; }

        public GroundEntryKind Kind { get; init; }

        public int Modif { get; init; }

        public uint Durability { get; init; }

        public uint Count { get; init; }

        public string Caption { get; init; } = "";

        public bool IsCorpse => Kind is GroundEntryKind.UserCorpse or GroundEntryKind.NpcCorpse;

        public bool MatchesStack(GroundEntry other) =>
            Id == other.Id
            && Modif == other.Modif
            && Durability == other.Durability
            && Kind == other.Kind;
    }
}
