/*
 * Rebuilds every player's affect list from one MS packet and replaces all earlier data. After
 * index 0 the packet is a run of blocks: a player id, a count, and then that many pairs of magic
 * id and time text. For each affect it copies a known magic caption into AffectCatalog, requests
 * the affect image, and adds the affect to the list. Changed fires after every Reset and every
 * packet.
 */
using BeldeVex.Network;

namespace BeldeVex.Domain;

/// <summary>Client-side view of <c>#MS</c> status-icon snapshots for other players.</summary>
public sealed class EntityAffectRegistry
{
    private readonly Dictionary<int, PlayerAffectList> _byPersId = new();

    public event Action? Changed;

    public void Reset()
    {
        _byPersId.Clear();
        Changed?.Invoke();
    }

    public PlayerAffectList? Find(int persId)
    {
        return persId != 0 && _byPersId.TryGetValue(persId, out var list) ? list : null;
    }

    public void ApplyMsPacket(string[] buffer, AffectCatalog affects, PlayerMagicList magics)
    {
        // The registry is cleared before parsing, so a malformed packet leaves only the blocks
        // read before the fault.
        _byPersId.Clear();

        var offset = 1;
        while (offset + 1 < buffer.Length)
        {
            var persId = ParsePersId(buffer[offset]);
            var count = ParseInt(buffer[offset + 1]);
            // A negative count stops parsing. A count that is not a number reads as 0, so that
            // block is skipped as empty.
            if (count < 0)
            {
                break;
            }

            var fieldCount = count * 2;
            var dataStart = offset + 2;
            // A block that would run past the end of the buffer stops parsing.
            if (dataStart + fieldCount > buffer.Length)
            {
                break;
            }

            // Players with id 0 or no affects get no entry, so Find returns null for them.
            if (persId != 0 && count > 0)
            {
                _byPersId[persId] = ReadEntityAffects(buffer, dataStart, count, affects, magics);
            }

            offset = dataStart + fieldCount;
        }

        Changed?.Invoke();
    }

    private static PlayerAffectList ReadEntityAffects(string[] buffer, int start, int count, AffectCatalog affects, PlayerMagicList magics)
    {
        var list = new PlayerAffectList();
        for (var i = 0; i < count; i++)
        {
            var baseIdx = start + i * 2;
            var magicId = ParseUInt(buffer[baseIdx]);
            // Pairs whose magic id is zero or not a number are skipped.
            if (magicId == 0)
            {
                continue;
            }

            var timeHex = baseIdx + 1 < buffer.Length ? buffer[baseIdx + 1] : "";
            var magic = magics.FindById(magicId);
            if (magic is not null && !string.IsNullOrWhiteSpace(magic.Caption))
            {
                affects.BindMagicName(magicId, magic.Caption);
            }

            affects.RequestImage(magicId);
            list.AddOrUpdate(magicId, timeHex, -1);
        }

        return list;
    }

    /// <summary>
    /// Decryption is tried first, then a plain integer. Anything else gives 0.
    /// </summary>
    private static int ParsePersId(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "0")
        {
            return 0;
        }

        var decrypted = PersIdCrypto.TryDecryptBase64(raw.Trim());
        if (decrypted is not null && int.TryParse(decrypted, out var cryptId))
        {
            return cryptId;
        }

        return int.TryParse(raw, out var plain) ? plain : 0;
    }

    private static int ParseInt(string value) => int.TryParse(value, out var result) ? result : 0;

    private static uint ParseUInt(string value) => uint.TryParse(value, out var result) ? result : 0;
}
