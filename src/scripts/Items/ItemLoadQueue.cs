using System.Collections.Generic;
using System;
using System.Linq;

namespace BeldeVex.Items;

/// <summary>
/// Очередь нотификаций "id:modif:" на подгрузку. Аналог ld_items_to_load из LoaderMediaItems.as.
///
/// Семантика как у AS-клиента:
///  - Enqueue() добавляет уникальную запись (для одного id может быть несколько модификаторов).
///  - TryBuildBatch() забирает первые maxCount ещё не отправленных записей в "батч", помечает их как Sent
///    (in-flight) и возвращает их. Записи остаются в queue, пока сервер не ответит.
///  - Remove() убирает конкретную пару (id, modif) — вызывается по ответу сервера или по успешному
///    чтению из локального кэша.
///  - CancelInFlight() сбрасывает только Sent-флаги — для повторной посылки после занавеса. Записи
///    заведомо отвеченные (в кэше или от сервера) уже удалены, поэтому сброс не "воскрешает" их.
/// </summary>
public sealed class ItemLoadQueue
{
    private readonly List<Entry> _entries = new List<Entry>();

    public void Enqueue(uint itemId, int modif)
    {
        if (itemId == 0) return;
        var existing = FindIndex(itemId, modif);
        if (existing >= 0) return;
        var index = FindInsertIndex(itemId, modif);
        _entries.Insert(index, new Entry(itemId, modif));
    }

    public void Remove(uint itemId, int modif)
    {
        var index = FindIndex(itemId, modif);
        if (index >= 0) _entries.RemoveAt(index);
    }

    public bool TryBuildBatch(int maxCount, out uint[] ids, out int[] modifs)
    {
        var batch = new List<Entry>();
        foreach (var entry in _entries)
        {
            if (entry.Sent) continue;
            entry.Sent = true;
            batch.Add(entry);
            if (batch.Count >= maxCount) break;
        }

        if (batch.Count == 0)
        {
            ids = Array.Empty<uint>();
            modifs = Array.Empty<int>();
            return false;
        }

        ids = batch.Select(e => e.Id).ToArray();
        modifs = batch.Select(e => e.Modif).ToArray();
        return true;
    }

    public void CancelInFlight()
    {
        foreach (var entry in _entries) entry.Sent = false;
    }

    public bool HasUnsent => _entries.Any(e => !e.Sent);

    public bool HasInFlight => _entries.Any(e => e.Sent);

    private int FindIndex(uint itemId, int modif)
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Id == itemId && _entries[i].Modif == modif)
                return i;
        }

        return -1;
    }

    private int FindInsertIndex(uint itemId, int modif)
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            var entry = _entries[i];
            if (itemId < entry.Id || (itemId == entry.Id && modif < entry.Modif))
                return i;
        }

        return _entries.Count;
    }

    private sealed class Entry(uint id, int modif)
    {
        public uint Id { get; } = id;
        public int Modif { get; } = modif;
        public bool Sent { get; set; }
    }
}
