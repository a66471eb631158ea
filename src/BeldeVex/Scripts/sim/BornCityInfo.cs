/*
 * Parses the born-city ("rcity") and clone-hint ("rbl") message buffers into records for the
 * rebirth screen. TryParse reads the born location, three death-spot ids and three region names.
 * Only in longer buffers does it also read the reborn cost, carcass count, active clone index and
 * three words per clone. BornCityCloneHints.TryApply then fills the Hint text of clones that
 * already exist, so it works on an array built beforehand, such as the one from TryParse.
 */
using BeldeVex.Autoload;

namespace BeldeVex.Domain;

/// <summary>
/// <c>TRebirthPanel</c> (<c>MReborncity.pas</c>) death-spot ids from the born-city screen.
/// Payload: <c>{ bornIndex, deathSpotIds…, extra })</c>. Delphi builds location names from
/// <c>cmem7h</c> — the client maps ids via <c>0cmem7h.csv</c> instead.
/// </summary>
public sealed class BornCityInfo
{
    public uint BornLocationId { get; init; }
    public BornCityDeathSlot[] DeathSlots { get; init; } = new BornCityDeathSlot[DeathSlotCount];

    /// <summary><c>rcity</c> third payload word — gold cost for reborn/clone creation.</summary>
    public int RebornCost { get; init; }

    /// <summary>Total slots shown in the clone picker (<c>rCityNumberOfCarcasses + 1</c>, max 6).</summary>
    public int CloneCount { get; init; }

    public int ActiveCloneIndex { get; init; }
    public BornCityClone[] Clones { get; init; } = Array.Empty<BornCityClone>();

    public const int DeathSlotCount = 3;
    public const int MaxCloneSlots = 6;

    public static bool TryParse(string[] buffer, out BornCityInfo? info)
    {
        info = null;
        // The minimum is 1 tag + 1 born id + 3 location ids + 3 region names = 8 words.
        if (buffer.Length < 1 + 1 + DeathSlotCount + DeathSlotCount)
            return false;
        if (buffer[0] != "rcity")
            return false;

        if (!uint.TryParse(buffer[1], out var born))
            return false;

        var slots = new BornCityDeathSlot[DeathSlotCount];
        for (var i = 0; i < DeathSlotCount; i++)
        {
            // An unparsable location id becomes 0 instead of failing the parse. Only the born
            // location id is required.
            uint.TryParse(buffer[2 + i], out var id);
            var region = (buffer[5 + i] ?? "").Trim();
            slots[i] = new BornCityDeathSlot { LocationId = id, RegionName = region };
        }

        var rebornCost = 0;
        var cloneCount = 1;
        var activeClone = 0;
        var clones = new[] { new BornCityClone() };

        // Length above 10 means index 10 exists. For example, words 8–10 of "3500, 2, 1" give a
        // cost of 3500, cloneCount 3 and active index 1.
        if (buffer.Length > 10)
        {
            int.TryParse(buffer[8], out rebornCost);
            if (int.TryParse(buffer[9], out var carcasses))
                cloneCount = carcasses + 1;
            int.TryParse(buffer[10], out activeClone);

            // At most six clones are built, each from three words starting at index 11. Words past
            // the end of the buffer read as "0", so the clone fields become 0.
            clones = new BornCityClone[Math.Min(cloneCount, MaxCloneSlots)];
            var offset = 11;
            for (var i = 0; i < clones.Length; i++)
            {
                var avatar = new BornCityClone();
                int.TryParse(buffer.ElementAtOrDefault(offset) ?? "0", out var avatarId);
                int.TryParse(buffer.ElementAtOrDefault(offset + 1) ?? "0", out var level);
                int.TryParse(buffer.ElementAtOrDefault(offset + 2) ?? "0", out var guildLevel);
                offset += 3;
                avatar.AvatarId = avatarId;
                avatar.Level = level;
                avatar.GuildLevel = guildLevel;
                clones[i] = avatar;
            }
        }

        // CloneCount and ActiveCloneIndex are clamped to 1..6 and 0..5. Clones keeps the length
        // built above, so a short buffer yields a single default clone.
        info = new BornCityInfo
        {
            BornLocationId = born,
            DeathSlots = slots,
            RebornCost = rebornCost,
            CloneCount = Math.Clamp(cloneCount, 1, MaxCloneSlots),
            ActiveCloneIndex = Math.Clamp(activeClone, 0, MaxCloneSlots - 1),
            Clones = clones,
        };
        return true;
    }
}

public readonly struct BornCityDeathSlot
{
    public uint LocationId { get; init; }
    public string RegionName { get; init; }
}

public sealed class BornCityClone
{
    public int AvatarId { get; set; }
    public int Level { get; set; }
    public int GuildLevel { get; set; }
    public string Hint { get; set; } = "";
}

/// <summary><c>TRebirthPanel.SetAvatarsHint</c> — race, level, guild level per clone slot.</summary>
public static class BornCityCloneHints
{
    /// <summary>
    /// In an "rbl" buffer, each clone entry spans nine words after the tag and count. Only the
    /// level, guild level and race words are read.
    /// </summary>
    private const int FieldsPerClone = 9;

    public static bool TryApply(string[] buffer, BornCityClone[] clones)
    {
        if (buffer.Length < 2 || buffer[0] != "rbl" || clones.Length == 0)
            return false;
        if (!int.TryParse(buffer[1], out var count) || count <= 0)
            return false;

        var any = false;
        // The loop stops at the smaller of the announced count and the existing clones. It also
        // stops early when the buffer is short. For example, clone 1 starts at offset 11 and needs
        // index 15 to exist.
        for (var i = 0; i < count && i < clones.Length; i++)
        {
            var offset = 2 + i * FieldsPerClone;
            if (offset + 4 >= buffer.Length)
                break;
            int.TryParse(buffer[offset + 3], out var race);
            int.TryParse(buffer[offset + 1], out var level);
            int.TryParse(buffer[offset + 2], out var guildLevel);
            clones[i].Hint = FormatCloneHint(race, level, guildLevel);
            any = true;
        }

        return any;
    }

    private static string FormatCloneHint(int race, int level, int guildLevel)
    {
        var raceName = GameLocale.Tr(RaceKey(race));
        var stats = GameLocale.TrFormat("BORN_CLONE_HINT", level, guildLevel);
        return raceName + "\n" + stats;
    }

    /// <summary>
    /// Any race code not listed, including 0, falls back to the human name.
    /// </summary>
    private static string RaceKey(int race) => race switch
    {
        1 => "RACE_DWARF",
        2 => "RACE_ELF",
        3 => "RACE_ORC",
        4 => "RACE_DROW",
        _ => "RACE_HUMAN",
    };
}
