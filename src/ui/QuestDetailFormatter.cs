/*
 * Builds the BBCode strings for a quest detail view. The main body comes from QuestTextMarkup,
 * with the player's name and level passed in. The lower section is made of bold goal, prize and
 * time lines, each escaped so that brackets in quest data are not read as tags, and joined by
 * blank lines. HasGoalOrRewardSection runs the same build to decide whether that section has any
 * content.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BeldeVex.Autoload;
using BeldeVex.Domain;

namespace BeldeVex.UI;

/// <summary>
/// Main text + goal/reward footer for open_quest.gd (open_quest.tscn in Godot).
/// </summary>
public static class QuestDetailFormatter
{
    public static string BuildMainText(PlayerQuest quest, TPlayerInfo player) =>
        QuestTextMarkup.ToBbcode(quest.Info, player.Name, player.Level);

    /// <summary>Game-style goal and reward lines for the lower panel (empty if none).</summary>
    public static string BuildGoalAndRewardText(PlayerQuest quest)
    {
        var parts = new List<string>();

        // The goal is added only when non-blank, so quest types with no goal leave no empty bold
        // block.
        var goal = BuildGoalText(quest);
        if (!string.IsNullOrWhiteSpace(goal))
            parts.Add("[b]" + EscapeBbcode(goal) + "[/b]");

        if (!string.IsNullOrWhiteSpace(quest.Prize))
            parts.Add("[b]" + EscapeBbcode(GameLocale.TrFormat("QUEST_PRIZE", quest.Prize)) + "[/b]");
        if (!string.IsNullOrWhiteSpace(quest.Prize2))
            parts.Add("[b]" + EscapeBbcode(GameLocale.TrFormat("QUEST_PRIZE2", quest.Prize2)) + "[/b]");
        // The time line is shown only when LocId is 0.
        if (!string.IsNullOrWhiteSpace(quest.Time) && quest.LocId == 0)
            parts.Add("[b]" + EscapeBbcode(GameLocale.TrFormat("QUEST_TIME", quest.Time)) + "[/b]");

        // With no parts this returns an empty string, which HasGoalOrRewardSection treats as
        // having no section.
        return string.Join("\n\n", parts);
    }

    public static bool HasGoalOrRewardSection(PlayerQuest quest) =>
        !string.IsNullOrWhiteSpace(BuildGoalAndRewardText(quest));

    private static string BuildGoalText(PlayerQuest quest)
    {
        // Type 7, unknown types, and type 4 with a blank Text1 all give an empty string, so no
        // goal line is shown for them.
        return quest.Type switch
        {
            0 => GameLocale.TrFormat("QUEST_GOAL_DELIVER", quest.Text1, quest.Text2),
            1 => GameLocale.TrFormat("QUEST_GOAL_KILL", FormatNeedCount(quest.NeedCount), quest.Text1),
            2 => GameLocale.TrFormat("QUEST_GOAL_COLLECT", FormatNeedCount(quest.NeedCount), quest.Text1),
            3 => GameLocale.TrFormat("QUEST_GOAL_KILL_AND_COLLECT", quest.Text1, FormatNeedCount(quest.NeedCount), quest.Text2),
            4 when !string.IsNullOrWhiteSpace(quest.Text1) => GameLocale.TrFormat("QUEST_GOAL_SEARCH", quest.Text1, quest.Text2),
            5 => GameLocale.TrFormat("QUEST_GOAL_ESCORT", quest.Text1, GameLocale.Tr("QUEST_GOAL_ESCORT_TO"), quest.Text2),
            6 => GameLocale.TrFormat("QUEST_GOAL_RELIG_EXP", FormatNeedCount(quest.NeedCount), GameLocale.Tr("QUEST_GOAL_RELIG_EXP_SUFFIX")),
            7 => string.Empty,
            8 => string.IsNullOrWhiteSpace(quest.Text1)
                ? GameLocale.TrFormat("QUEST_GOAL_LEVEL_UP", FormatNeedCount(quest.NeedCount).TrimEnd())
                : GameLocale.TrFormat("QUEST_GOAL_LEARN", quest.Text1, GameLocale.Tr("QUEST_GOAL_LEARN_TO"), FormatNeedCount(quest.NeedCount).TrimEnd()),
            9 => GameLocale.TrFormat("QUEST_GOAL_VISIT", quest.Text2, quest.Text1),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The trailing space lets the count go straight before a name. For example, 3 gives "x3 "
    /// while 1 or 0 gives "". Type 8 trims the space because its count sits at the end.
    /// </summary>
    private static string FormatNeedCount(int count) => count > 1 ? $"x{count} " : "";

    /// <summary>
    /// A single regex pass replaces each bracket, so the brackets inside the inserted [lb]/[rb]
    /// tags are not escaped again. For example, "[x]" becomes "[lb]x[rb]".
    /// </summary>
    private static string EscapeBbcode(string text) =>
        Regex.Replace(text, @"[\[\]]", m => m.Value == "[" ? "[lb]" : "[rb]");
}
