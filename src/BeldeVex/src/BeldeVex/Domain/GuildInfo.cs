/*
 * Holds one guild's name, parent link and 15 level description strings. Either SetLegacyInfo or
 * SetNewInfo fills it from a token array and sets HasDetails. Readers fetch descriptions by level
 * through GetDescription, which accepts any index.
 */
namespace BeldeVex.Domain;

public sealed class GuildInfo(uint id)
{
    private const int LevelCount = 15;
    private const int MaxLegacyTokenIndex = 140;
    private const int SourceParameterWidth = 4;
    private const int LegacyDescriptionOffset = 2;
    private const int NewNameIndex = 2;
    private const int NewDescriptionOffset = 3;

    public uint Id { get; } = id;

    public string Name { get; private set; } = "";

    public GuildType GuildType { get; set; }

    public int CatalogIndex { get; set; } = -1;

    public GuildInfo? Parent { get; set; }

    private readonly string[] _levels = new string[LevelCount];

    public int Knows { get; set; }

    public bool HasDetails { get; private set; }

    /// <summary>
    /// True when there is no parent; otherwise the parent must know all 15 levels.
    /// </summary>
    public bool CanUpgrade => Parent is null || Parent.Knows >= LevelCount;

    /// <summary>
    /// An index out of range gives an empty string, but an in-range slot that was never filled is
    /// still null.
    /// </summary>
    public string GetDescription(int index)
    {
        if (index < 0 || index >= _levels.Length)
        {
            return "";
        }

        return _levels[index];
    }

    public void SetLegacyInfo(string[] buffer)
    {
        // Reads every fourth token from index 2 into slot i mod 15, so a later i overwrites an
        // earlier one: i=17 puts buffer[70] into slot 2. Indexes past the buffer's end are
        // skipped.
        for (var i = 0; i <= MaxLegacyTokenIndex; i++)
        {
            var level = i / LevelCount;
            var slot = i % LevelCount;
            if (level >= _levels.Length || buffer.Length <= i * SourceParameterWidth + LegacyDescriptionOffset)
            {
                continue;
            }

            _levels[slot] = buffer[i * SourceParameterWidth + LegacyDescriptionOffset];
        }

        HasDetails = true;
    }

    public void SetNewInfo(string[] buffer)
    {
        // Token 2 is the name and token 3 onward are level texts; slots past the buffer's end keep
        // their old text.
        if (buffer.Length > NewNameIndex)
        {
            SetName(buffer[NewNameIndex]);
        }

        for (var i = 0; i < _levels.Length && i + NewDescriptionOffset < buffer.Length; i++)
        {
            _levels[i] = buffer[i + NewDescriptionOffset];
        }

        HasDetails = true;
    }

    public void SetName(string name)
    {
        if (Name == name)
        {
            return;
        }

        Name = name;
    }
}
