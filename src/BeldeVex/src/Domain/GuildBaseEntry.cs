namespace BeldeVex.Domain
{
    public readonly struct GuildBaseEntry
    {
        public uint Id { get; init; }
        public GuildType Type { get; init; }
        public uint ParentId { get; init; }
        public int NameIndex { get; init; }
    }
}
