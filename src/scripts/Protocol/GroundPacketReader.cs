/*
 * Turns a split ground-listing packet into a list of entries. Field 1 holds the entry count, and
 * the entries follow from field 2. Each entry starts with an id. A "user" or "npc" marker means a
 * corpse with a caption; otherwise three numbers follow for modifier, durability and count.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Domain;

namespace BeldeVex.Protocol;

public static class GroundPacketReader
{
    public static List<GroundEntry> Read(string[] buffer)
    {
        var entries = new List<GroundEntry>();
        // Field 0 is not read. A missing, non-numeric, zero or negative count returns an empty
        // list.
        if (buffer.Length < 2 || !int.TryParse(buffer[1], out var count) || count <= 0)
        {
            return entries;
        }

        var index = 2;

        // A missing or malformed field stops reading and returns the entries parsed so far, even
        // when fewer than count were found.
        for (var read = 0; read < count; read++)
        {
            if (index >= buffer.Length || !uint.TryParse(buffer[index], out var id))
            {
                break;
            }

            index++;
            if (index >= buffer.Length)
            {
                break;
            }

            if (string.Equals(buffer[index], "user", StringComparison.OrdinalIgnoreCase))
            {
                index++;
                if (index >= buffer.Length)
                {
                    break;
                }

                // Corpses get the negated id and a count of 1. For example, fields "7", "user",
                // "Ann" give Id -7 with caption "Ann", while "12", "3", "100", "5" give item 12
                // with modifier 3, durability 100 and count 5.
                entries.Add(new GroundEntry
                {
                    Id = -(int)id,
                    Kind = GroundEntryKind.UserCorpse,
                    Count = 1,
                    Caption = buffer[index],
                });
                index++;
                continue;
            }

            if (string.Equals(buffer[index], "npc", StringComparison.OrdinalIgnoreCase))
            {
                index++;
                if (index >= buffer.Length)
                {
                    break;
                }

                entries.Add(new GroundEntry
                {
                    Id = -(int)id,
                    Kind = GroundEntryKind.NpcCorpse,
                    Count = 1,
                    Caption = buffer[index],
                });
                index++;
                continue;
            }

            if (!uint.TryParse(buffer[index], out var modif))
            {
                break;
            }

            index++;
            if (index >= buffer.Length || !uint.TryParse(buffer[index], out var durability))
            {
                break;
            }

            index++;
            if (index >= buffer.Length || !uint.TryParse(buffer[index], out var itemCount))
            {
                break;
            }

            index++;
            entries.Add(new GroundEntry
            {
                Id = (int)id,
                Kind = GroundEntryKind.Item,
                Modif = (int)modif,
                Durability = durability,
                Count = itemCount,
            });
        }

        return entries;
    }
}
