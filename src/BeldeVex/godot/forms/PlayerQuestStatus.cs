namespace BeldeVex.Domain;

/// <summary>Values of <see cref="PlayerQuest.Status"/> (0 none, 1 and 3 running; see PlayerQuest and QuestsPanel.FormatStatus).</summary>
public static class PlayerQuestStatus
{
    public const int Done = 2;
    public const int Failed = 4;
}
