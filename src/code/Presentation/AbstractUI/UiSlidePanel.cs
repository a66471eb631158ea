/*
 * String ids for slide panels, and the sizes a slide panel can take.
 */
using BeldeVex.UI.Hotkeys;
using Godot;

namespace BeldeVex.UI;

public static class SlidePanelIds
{
	/// <summary>
	/// All ids are distinct dotted strings under the panel. prefix. Demo ids sit beside the real
	/// Inventory, Skills and Quests ids.
	/// </summary>
	public const string DemoInventory = "panel.demo.inventory";
	public const string Inventory = "panel.inventory";
	public const string DemoSkills = "panel.demo.skills";
	public const string Skills = "panel.skills";
	public const string DemoQuests = "panel.demo.quests";
	public const string Quests = "panel.quests";
	public const string WorldMap = "panel.world_map";
	public const string Shop = "panel.shop";
	public const string Inn = "panel.inn";
	public const string Group = "panel.group";
	public const string BornCity = "panel.born_city";
	public const string Bank = "panel.bank";
	public const string GuildTree = "panel.guild_tree";
	public const string Stats = "panel.stats";
	public const string Chat = "panel.chat";
	public const string Pets = "panel.pets";
	public const string QuestConfirm = "panel.quest_confirm";
	public const string QuestSelect = "panel.quest_select";
	public const string Bulletin = "panel.bulletin";
}

/// <summary>
/// These names also appear in OverlayRegion, but the numbers differ: Bottom is 0 here and 2 there,
/// so a numeric cast between the two enums changes the meaning.
/// </summary>
public enum SlidePanelSize
{
	Bottom,
	LeftColumn,
	FullScreen,
}
