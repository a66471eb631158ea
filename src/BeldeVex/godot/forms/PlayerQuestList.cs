/*
 * Keeps every quest seen in packets by id, plus a sorted list of the ids that are shown.
 * ApplyPacket creates the quest if needed, hands the buffer to the matching PlayerQuest method,
 * updates the single tracked id, adds, re-sorts or removes the list entry, and then raises
 * Changed. Selection, notices and offered choices reach listeners through events.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;

namespace BeldeVex.Domain;

public sealed class PlayerQuestList
{
    private readonly Dictionary<uint, PlayerQuest> _quests = new();
    /// <summary>
    /// Ids of visible quests in display order; every id here is also a key in _quests, which
    /// CopySorted and SortList index without checks.
    /// </summary>
    private readonly List<uint> _sortedIds = new();
    private readonly List<PlayerQuest> _sortBuffer = new();
    private uint? _trackedQuestId;
    public uint? SelectedQuestId { get; private set; }
    public bool HideCompletedFilter { get; set; }
    public event Action Changed;
    public event Action SelectionChanged;
    public event Action<PlayerQuest> QuestOffered;
    public event Action<QuestNotice> NoticeReceived;
    public event Action<IReadOnlyList<QuestOfferChoice>> ChoicesReceived;

    public int Count => _sortedIds.Count;
    public PlayerQuest TrackedQuest =>
        _trackedQuestId is { } trackedId && _quests.TryGetValue(trackedId, out var quest)
            ? quest
            : null;
    public PlayerQuest Get(uint id) => _quests.GetValueOrDefault(id);
    /// <summary>
    /// Running quests with an id in this range block auto-move.
    /// </summary>
    public const uint AutoMoveBlockQuestIdMin = 229;
    public const uint AutoMoveBlockQuestIdMax = 238;

    /// <summary>
    /// Scans all stored quests, not only listed ones, and stops at the first running quest in the
    /// range.
    /// </summary>
    public bool HasRunningAutoMoveBlockingQuest()
    {
        foreach (var quest in _quests.Values)
        {
            if (!quest.Running)
                continue;
            if (quest.Id < AutoMoveBlockQuestIdMin || quest.Id > AutoMoveBlockQuestIdMax)
                continue;
            return true;
        }
        return false;
    }

    public PlayerQuest Selected =>
        SelectedQuestId is { } id ? Get(id) : null;

    public void Reset()
    {
        _quests.Clear();
        _sortedIds.Clear();
        _trackedQuestId = null;
        SelectedQuestId = null;
    }

    public void CopySorted(List<PlayerQuest> buffer)
    {
        buffer.Clear();
        buffer.Capacity = System.Math.Max(buffer.Capacity, _sortedIds.Count);
        for (var i = 0; i < _sortedIds.Count; i++)
            buffer.Add(_quests[_sortedIds[i]]);
    }

    public void PublishNotice(string heading, string text, bool showQuestFinishModal) =>
        NoticeReceived?.Invoke(new QuestNotice
        {
            Heading = heading ?? "",
            Text = text ?? "",
            CompleteButton = showQuestFinishModal,
        });

    public void PublishChoices(IReadOnlyList<QuestOfferChoice> choices) =>
        ChoicesReceived?.Invoke(choices);

    /// <summary>
    /// Raises SelectionChanged only when the id actually changes; null clears the selection.
    /// </summary>
    public void Select(uint? questId)
    {
        if (SelectedQuestId == questId)
            return;
        SelectedQuestId = questId;
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Buffer index 1 must hold a nonzero quest id, or false is returned. The quest is stored
    /// before its packet is applied, so a rejected packet can leave a new quest stored with no list
    /// entry. at3 also raises QuestOffered.
    /// </summary>
    public bool ApplyPacket(string[] buffer, QuestPacketKind kind, bool at3 = false)
    {
        if (buffer.Length < 2
            || !uint.TryParse(buffer[1], out var questId)
            || questId == 0)
            return false;

        if (!_quests.TryGetValue(questId, out var quest))
        {
            quest = new PlayerQuest(questId);
            _quests[questId] = quest;
        }

        var applied = kind switch
        {
            QuestPacketKind.Full => quest.ApplyFullInfo(buffer),
            QuestPacketKind.Short => quest.ApplyShortInfo(buffer, 1),
            QuestPacketKind.Change => quest.ApplyChangeInfo(buffer),
            _ => false,
        };
        if (!applied)
            return false;

        // A tracking quest takes over the single tracked id; a packet clears that id only for the
        // quest that holds it.
        if (quest.Tracking)
            _trackedQuestId = quest.Id;
        else if (_trackedQuestId == quest.Id)
            _trackedQuestId = null;

        // Short packets may add any visible quest; full and change packets add a new entry only
        // while the quest runs.
        UpdateListEntry(quest, kind == QuestPacketKind.Short);
        if (at3)
            QuestOffered?.Invoke(quest);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Unlike Reset, resets each quest's progress before dropping it and raises Changed.
    /// </summary>
    public void ClearForFilter()
    {
        foreach (var quest in _quests.Values)
            quest.ResetProgress();
        _quests.Clear();
        _sortedIds.Clear();
        _trackedQuestId = null;
        SelectedQuestId = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Hidden quests lose their entry and, if selected, the selection; listed quests are re-sorted
    /// because their name or running state may have changed.
    /// </summary>
    private void UpdateListEntry(PlayerQuest quest, bool showAllWithStatus)
    {
        var index = _sortedIds.IndexOf(quest.Id);
        if (!quest.IsVisibleInList)
        {
            if (index >= 0)
                _sortedIds.RemoveAt(index);
            if (SelectedQuestId == quest.Id)
            {
                Select(null);
            }
            SortList();
            return;
        }

        if (index >= 0)
        {
            SortList();
            return;
        }
        if (showAllWithStatus || quest.Running)
        {
            _sortedIds.Add(quest.Id);
            SortList();
        }
    }

    /// <summary>
    /// Sorts quest objects because CompareTo needs their running flag and name, then writes the ids
    /// back in order.
    /// </summary>
    private void SortList()
    {
        if (_sortedIds.Count <= 1)
            return;
        _sortBuffer.Clear();
        for (var i = 0; i < _sortedIds.Count; i++)
            _sortBuffer.Add(_quests[_sortedIds[i]]);
        _sortBuffer.Sort((a, b) => a.CompareTo(b));
        _sortedIds.Clear();
        for (var i = 0; i < _sortBuffer.Count; i++)
            _sortedIds.Add(_sortBuffer[i].Id);
    }
}
