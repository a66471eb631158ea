/*
 * Keeps a per-locale JSON copy of the item list together with the last info-update number. The
 * constructor runs data migration, ensures the cache directory exists and resolves the file path.
 * Load returns an empty list for a missing file or a version mismatch. On a read error it returns
 * whatever items were collected before the failure and logs a warning. TrySave serialises under a
 * lock into a ".tmp" file and then moves it over the target, so a failed write leaves the previous
 * file in place. Save is the same call with the error logged instead of returned.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BeldeVex.Domain;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.Items;

/// <summary>
/// Локальная копия справочника предметов в JSON вместе с номером последнего инфо-обновления.
/// </summary>
public sealed class ItemInfoDiskCache
{
    /// <summary>
    /// Load ignores files with any other version, so changing this value discards every existing
    /// cache.
    /// </summary>
    private const uint FileVersion = 4;

    private readonly string _filePath;
    /// <summary>
    /// Serialises concurrent saves, which share the same ".tmp" path. Load does not take this lock.
    /// </summary>
    private readonly object _writeGate = new object();

    public ItemInfoDiskCache(string locale)
    {
        ClientDataMigration.EnsureMigrated();
        ClientDataPaths.EnsureDirectory("user://client/cache/items");
        _filePath = ClientDataPaths.Globalize(ClientDataPaths.ItemCacheFile(locale));
    }

    /// <summary>Последний номер полученного инфо-обновления; 0 — справочник не заполнялся.</summary>
    public uint LastInfoTime { get; private set; }

    /// <summary>Прочитать справочник предметов. Сбой чтения не ломает клиент — возвращается то, что удалось прочитать.</summary>
    public System.Collections.Generic.List<ItemInfo> Load()
    {
        var items = new System.Collections.Generic.List<ItemInfo>();
        if (!File.Exists(_filePath))
            return items;

        try
        {
            Snapshot? snapshot = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_filePath));
            if (snapshot == null || snapshot.Version != FileVersion || snapshot.Items == null)
                return items;

            // LastInfoTime is set only after the version check, so a rejected file leaves it at
            // its previous value.
            LastInfoTime = snapshot.LastInfoTime;
            foreach (ItemSnapshot itemSnapshot in snapshot.Items)
            {
                ItemInfo info = itemSnapshot.ToItemInfo();
                // Empty records are dropped rather than returned.
                if (!info.IsEmpty)
                    items.Add(info);
            }
        }
        catch (System.Exception error)
        {
            GD.PushWarning($"ItemInfoDiskCache: не удалось прочитать {_filePath}: {error.Message}");
        }

        return items;
    }

    public void Save(System.Collections.Generic.IReadOnlyList<ItemInfo> items, uint lastInfoTime)
    {
        string? error = TrySave(items, lastInfoTime);
        if (error != null)
            GD.PushWarning($"ItemInfoDiskCache: не удалось записать {_filePath}: {error}");
    }

    /// <summary>
    /// Записать справочник через временный файл. Возвращает текст ошибки или null при успехе.
    /// </summary>
    public string? TrySave(
        System.Collections.Generic.IReadOnlyList<ItemInfo> items,
        uint lastInfoTime)
    {
        lock (_writeGate)
        {
            // The in-memory value changes before the write is attempted, so it stays updated even
            // when the write fails.
            LastInfoTime = lastInfoTime;
            var snapshot = new Snapshot
            {
                Version = FileVersion,
                LastInfoTime = lastInfoTime,
                Items = items.Select(ItemSnapshot.From).ToList(),
            };

            try
            {
                string? directory = System.IO.Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                string text = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
                {
                    WriteIndented = false,
                });
                string tmpPath = _filePath + ".tmp";
                File.WriteAllText(tmpPath, text);
                // Overwriting by move replaces the target only once the full text is written.
                // Readers see either the old file or the new one.
                File.Move(tmpPath, _filePath, overwrite: true);
                return null;
            }
            catch (System.Exception error)
            {
                return error.Message;
            }
        }
    }

    private sealed class Snapshot
    {
        public uint Version { get; set; }
        public uint LastInfoTime { get; set; }
        /// <summary>
        /// Deserialisation can still leave this null when the field is absent, which is why Load
        /// checks it.
        /// </summary>
        public System.Collections.Generic.List<ItemSnapshot> Items { get; set; } = null!;
    }

    private sealed class ItemSnapshot
    {
        public uint Id { get; set; }
        public int ModifId { get; set; }
        public string Caption { get; set; } = "";
        public uint ImageId { get; set; }
        public byte ItemType { get; set; }
        public int Level { get; set; }
        public int Cost { get; set; }
        public bool CashPlatinum { get; set; }
        public uint LastTime { get; set; }
        public uint MaxDurability { get; set; }
        public uint Weight { get; set; }
        public int[] Params { get; set; } = System.Array.Empty<int>();
        public sbyte Sunduk { get; set; }
        public string SundukItems { get; set; } = "";
        public bool OldInfo { get; set; }

        public static ItemSnapshot From(ItemInfo info) => new ItemSnapshot
        {
            Id = info.Id,
            ModifId = info.ModifId,
            Caption = info.Caption,
            ImageId = info.ImageId,
            ItemType = info.ItemType,
            Level = info.Level,
            Cost = info.Cost,
            CashPlatinum = info.CashPlatinum,
            LastTime = info.LastTime,
            MaxDurability = info.MaxDurability,
            Weight = info.Weight,
            Params = info.Params.ToArray(),
            Sunduk = info.Sunduk,
            SundukItems = info.SundukItems,
            OldInfo = info.OldInfo,
        };

        public ItemInfo ToItemInfo()
        {
            var info = new ItemInfo
            {
                Id = Id,
                ModifId = ModifId,
                Caption = Caption,
                ImageId = ImageId,
                ItemType = ItemType,
                Level = Level,
                Cost = Cost,
                CashPlatinum = CashPlatinum,
                LastTime = LastTime,
                MaxDurability = MaxDurability,
                Weight = Weight,
                Sunduk = Sunduk,
                SundukItems = SundukItems,
                OldInfo = OldInfo,
            };
            info.CopyParamsFrom(Params);
            return info;
        }
    }
}
