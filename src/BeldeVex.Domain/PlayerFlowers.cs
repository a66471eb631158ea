/*
 * Holds the player's present and flower state. ApplyPacket rebuilds the entry list from a split
 * packet and keeps the packet text, while SetBonusPercent stores the bonus separately. Each of
 * these, and Reset, raises Changed exactly once.
 */
namespace BeldeVex.Domain;

/// <summary>Traveller presents counter and collected flowers (Delphi UserDemonFlower.FlowerBonus).</summary>
public sealed class PlayerFlowers
{
    private readonly List<FlowerEntry> _entries = [];

    public IReadOnlyList<FlowerEntry> Entries => _entries;
    public int BonusPercent { get; private set; }
    public bool BonusAtCap { get; private set; }
    public string LastRawPacket { get; private set; } = "";

    public event Action? Changed;

    public void SetBonusPercent(int percent)
    {
        BonusPercent = percent;
        // A bonus of 180 percent or more is flagged as capped.
        BonusAtCap = percent >= 180;
        Changed?.Invoke();
    }

    public void Reset()
    {
        _entries.Clear();
        LastRawPacket = "";
        BonusPercent = 0;
        BonusAtCap = false;
        Changed?.Invoke();
    }

    public void ApplyPacket(string[] buffer)
    {
        _entries.Clear();
        // The packet is rejoined with '|' and kept even when it is too short to parse.
        LastRawPacket = string.Join("|", buffer);
        if (buffer.Length < 2)
        {
            Changed?.Invoke();
            return;
        }

        ApplyDelphiReadPresents(buffer);

        Changed?.Invoke();
    }

    /// <summary>Port from data.pas TData.ReadPresents.</summary>
    private void ApplyDelphiReadPresents(string[] buffer)
    {
        // Each record is nine fields from index 1: an image id, then name, description, signature,
        // two id/value pairs and a time. Trace: the first image is at 1 with its fields at 2 to 9,
        // and the g++ plus g += 8 puts the next image at 10. A record missing any of its eight
        // fields ends the read.
        for (var g = 1; g < buffer.Length; g += 8)
        {
            var im = ParseMaybeBracketedUInt(buffer[g]);
            g++;
            if (g + 7 >= buffer.Length)
                break;
            var n = buffer[g];
            var n1 = buffer[g + 1];
            var n2 = buffer[g + 2];
            // Numbers that don't parse become 0; parsing here uses the current culture.
            int.TryParse(buffer[g + 3], out var ik1p);
            int.TryParse(buffer[g + 4], out var val1);
            int.TryParse(buffer[g + 5], out var ik2p);
            int.TryParse(buffer[g + 6], out var val2);
            uint.TryParse(buffer[g + 7], out var whl);
            // Records with image id 0 are consumed but not stored, and Count is always 1.
            if (im != 0)
                _entries.Add(new FlowerEntry
                {
                    ImageId = im,
                    LastTime = whl,
                    Count = 1,
                    Name = n ?? "",
                    Description = n1 ?? "",
                    Signature = n2 ?? "",
                    Param1Id = ik1p,
                    Param1Value = val1,
                    Param2Id = ik2p,
                    Param2Value = val2,
                });
        }
    }

    /// <summary>Server block may use `\|` escapes; CTextParser may return `[49]` as one token (data.pas uses StrToInt).</summary>
    private static uint ParseMaybeBracketedUInt(string token)
    {
        // "[49]" becomes 49, while "[]" and non-numeric text give 0.
        if (string.IsNullOrEmpty(token))
            return 0;
        if (token.Length >= 3 && token[0] == '[' && token[^1] == ']')
            token = token[1..^1];
        return uint.TryParse(token, out var v) ? v : 0u;
    }

    public readonly struct FlowerEntry
    {
        public uint ImageId { get; init; }
        public uint LastTime { get; init; }
        public uint Count { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        public string Signature { get; init; }
        public int Param1Id { get; init; }
        public int Param1Value { get; init; }
        public int Param2Id { get; init; }
        public int Param2Value { get; init; }
    }
}
