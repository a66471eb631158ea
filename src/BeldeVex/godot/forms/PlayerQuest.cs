/*
 * Holds one quest's state, filled from string-array packets in which full, short and change
 * packets each overwrite their own fields by fixed index, with unparsable numbers read as 0. After
 * each packet the status sets Running, UpdateShortInfo rebuilds the list text, and tracking is
 * kept only while the quest runs. CompareTo gives the order the quest list sorts by.
 */
using System;

namespace BeldeVex.Domain;

public sealed class PlayerQuest
{
    public uint Id { get; }
    public string Name { get; private set; } = "";
    public string Info { get; private set; } = "";
    public string NeedName { get; private set; } = "";
    public string ShortInfo { get; private set; } = "";
    public string Text1 { get; private set; } = "";
    public string Text2 { get; private set; } = "";
    public string Prize { get; private set; } = "";
    public string Prize2 { get; private set; } = "";
    public string Time { get; private set; } = "";

    public int Type { get; private set; }
    public int CurrentCount { get; private set; }
    public int NeedCount { get; private set; }
    public bool Modal { get; private set; }
    public int LocId { get; private set; }
    public int Status { get; private set; }
    public int PrevStatus { get; private set; }
    public bool Running { get; private set; }
    public bool Tracking { get; private set; }
    public int TrackId { get; private set; }

    public bool FullLoaded { get; private set; }
    public bool ShortLoaded { get; private set; }

    public PlayerQuest(uint id) => Id = id;

    public bool IsVisibleInList => Status != 0;

    /// <summary>
    /// Equal ids give 0; otherwise running quests come first and each group is ordered by name
    /// ignoring case, so running "b" precedes stopped "a".
    /// </summary>
    public int CompareTo(PlayerQuest other)
    {
        if (Id == other.Id)
            return 0;
        if (Running)
            return other.Running
                ? string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase)
                : -1;
        return other.Running
            ? 1
            : string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    }

    public void ResetProgress()
    {
        CurrentCount = 0;
        Status = 0;
        ShortInfo = "";
        ShortLoaded = false;
        FullLoaded = false;
    }

    /// <summary>
    /// Needs at least 13 fields, with index 1 being the id read by the caller; a shorter buffer
    /// changes nothing and returns false.
    /// </summary>
    public bool ApplyFullInfo(string[] buffer)
    {
        if (buffer.Length < 13)
            return false;
        Name = buffer[2];
        Type = ParseInt(buffer[3]);
        Info = NormalizeQuestInfo(buffer[4]);
        NeedName = buffer[5];
        NeedCount = ParseInt(buffer[6]);
        Text1 = buffer[7];
        Text2 = buffer[8];
        Prize = buffer[9];
        Prize2 = buffer[10];
        Time = buffer[11];
        // Above 1 the quest gets a location id and is not modal; 1 makes it modal; 0 or an
        // unparsable value gives neither.
        var locFlag = ParseInt(buffer[12]);
        if (locFlag > 1)
        {
            LocId = ParseInt(buffer[11]);
            Modal = false;
        }
        else
        {
            LocId = 0;
            Modal = locFlag == 1;
        }
        UpdateShortInfo();
        ShortLoaded = true;
        FullLoaded = true;
        if (buffer.Length > 14)
            UpdateTrackInfo(
                ParseBool(buffer[13]),
                ParseInt(buffer[14])
            );
        return true;
    }

    /// <summary>
    /// Reads seven fields from fieldIndex on, with the status last, saving the old status in
    /// PrevStatus; Running means status 1 or 3.
    /// </summary>
    public bool ApplyShortInfo(string[] buffer, int fieldIndex)
    {
        if (buffer.Length < fieldIndex + 7)
            return false;
        Type = ParseInt(buffer[fieldIndex + 1]);
        Name = buffer[fieldIndex + 2];
        CurrentCount = ParseInt(buffer[fieldIndex + 3]);
        NeedCount = ParseInt(buffer[fieldIndex + 4]);
        Time = buffer[fieldIndex + 5];
        PrevStatus = Status;
        Status = ParseInt(buffer[fieldIndex + 6]);
        Running = Status is 1 or 3;
        UpdateShortInfo();
        ShortLoaded = true;
        var trackIndex = fieldIndex + 7;
        if (buffer.Length > trackIndex + 2)
            UpdateTrackInfo(
                ParseBool(buffer[trackIndex]),
                ParseInt(buffer[trackIndex + 1])
            );
        return true;
    }

    /// <summary>
    /// Updates only count, time and status from indices 2 to 4; fewer than 5 fields changes
    /// nothing.
    /// </summary>
    public bool ApplyChangeInfo(string[] buffer)
    {
        if (buffer.Length < 5)
            return false;
        CurrentCount = ParseInt(buffer[2]);
        Time = buffer[3];
        PrevStatus = Status;
        Status = ParseInt(buffer[4]);
        Running = Status is 1 or 3;
        UpdateShortInfo();
        if (buffer.Length >= 7)
            UpdateTrackInfo(
                ParseBool(buffer[5]),
                ParseInt(buffer[6])
            );
        return true;
    }

    /// <summary>
    /// A quest that is not running can never be tracking, whatever the packet says, though the
    /// track id is still stored.
    /// </summary>
    public void UpdateTrackInfo(bool track, int trackId)
    {
        if (!Running)
            track = false;
        Tracking = track;
        TrackId = trackId;
    }

    /// <summary>
    /// Rebuilds ShortInfo: empty for status 0, the bare name for status 2, and otherwise the name
    /// plus a localized progress line for kill, collect and experience types.
    /// </summary>
    private void UpdateShortInfo()
    {
        ShortInfo = "";
        // Marks mission quests with a leading "!"; the marked name no longer matches either
        // prefix, so repeated calls add the mark only once.
        if (Name.StartsWith("Миссия: ", StringComparison.Ordinal)
            || Name.StartsWith("Mission: ", StringComparison.Ordinal))
            Name = "!" + Name;

        if (Status == 0)
            return;
        if (Status == 2)
        {
            ShortInfo = Name;
            return;
        }

        var info = Type switch
        {
            0 or 4 or 5 or 7 or 9 => Name,
            1 =>
                $"{Name}\n{FormatProgress("QUEST_PROGRESS_KILLED", CurrentCount, NeedCount)} {NeedName}",
            2 or 3 =>
                $"{Name}\n{FormatProgress("QUEST_PROGRESS_COLLECTED", CurrentCount, NeedCount)}",
            6 =>
                $"{Name}\n{FormatProgress("QUEST_PROGRESS_EXP", CurrentCount, NeedCount)}",
            _ => Name,
        };
        ShortInfo = info;
        // An empty name under a plain type leaves ShortInfo empty, and resetting the status to 0
        // then hides the quest from the list.
        if (string.IsNullOrEmpty(ShortInfo))
            Status = 0;
    }

    private static string FormatProgress(string localeKey, int current, int need) =>
        Autoload.GameLocale.TrFormat(localeKey, current, need);

    /// <summary>
    /// Turns the case-insensitive $name and $level placeholders into positional %0:s and %1:s
    /// markers.
    /// </summary>
    private static string NormalizeQuestInfo(string text) =>
        text
            .Replace("$name", "%0:s", StringComparison.OrdinalIgnoreCase)
            .Replace("$level", "%1:s", StringComparison.OrdinalIgnoreCase);

    private static int ParseInt(string value) =>
        int.TryParse(value, out var result) ? result : 0;

    /// <summary>
    /// Accepts "1" or "true" in any case; everything else is false.
    /// </summary>
    private static bool ParseBool(string value) =>
        value == "1"
        || value.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
}
