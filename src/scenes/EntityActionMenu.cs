using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Scenes.ContextMenu;
using BeldeVex.Scenes.Radial;
using Godot;

namespace BeldeVex.Scenes;

/// <summary>Right-click action palette for a <see cref="EntityBrief"/>.
/// Thin domain adapter: owns target-specific actions, while
/// <see cref="ActionMenu"/> owns the reusable click-to-close mechanics.</summary>
public partial class EntityActionMenu : ActionMenu
{
	private EntityBrief? _target;

	public EntityBrief? Target => _target;

	/// <summary>Fires when the chat action is chosen for a player target; carries the target's name.</summary>
	public event Action<string>? ChatPrefixRequested;

	/// <param name="canvasGlobalCenter">World-space click point where the ring should open.</param>
	/// <param name="allowAttack">When false, hides simple-attack action.</param>
	public void Open(EntityBrief target, Vector2 canvasGlobalCenter, bool allowAttack = true)
	{
		_target = target;
		var header = new RadialMenuHeader
		{
			Title = target.Caption.Trim(),
			Subtitle = RadialMenuHeader.FormatLevels(target.Level, target.ReligionLevel)
		};
		OpenAt(canvasGlobalCenter, BuildItems(target, allowAttack), header, false);
	}

	private List<RadialMenuItem> BuildItems(EntityBrief target, bool allowAttack)
	{
		var items = new List<RadialMenuItem>();
		if (allowAttack)
		{
			items.Add(new RadialMenuItem(
				"attack",
				GameLocale.Tr("RADIAL_ATTACK"),
				() => GameSession.Instance.AttackEntity(target)));
		}

		items.Add(new RadialMenuItem(
			"examine",
			GameLocale.Tr("RADIAL_EXAMINE"),
			() => GameSession.Instance.ExamineEntity(target)));

		if (!IsPlayerTarget(target))
			return items;

		items.Add(new RadialMenuItem(
			"protect",
			GameLocale.Tr("RADIAL_PROTECT"),
			() => GameSession.Instance.ProtectEntity(target)));
		items.Add(new RadialMenuItem(
			"trade",
			GameLocale.Tr("RADIAL_TRADE"),
			OnTradePressed));
		items.Add(new RadialMenuItem(
			"group",
			GameLocale.Tr("RADIAL_GROUP"),
			OnGroupPressed));
		items.Add(new RadialMenuItem(
			"chat",
			GameLocale.Tr("RADIAL_CHAT"),
			() => OnChatPressed(target)));

		if (target.PersId != GameSession.Instance.World.Player.ID)
			PlayerRelationActions.AppendMenuItems(items, target.Caption.Trim());

		return items;
	}

	private static bool IsPlayerTarget(EntityBrief target) => target.PersId > 0;

	private static void OnTradePressed()
	{
		GD.Print("[EntityActionMenu] Торговать (пока не реализовано).");
	}

	private static void OnGroupPressed()
	{
		GD.Print("[EntityActionMenu] Группа (пока не реализовано).");
	}

	private void OnChatPressed(EntityBrief target)
	{
		if (!IsPlayerTarget(target))
			return;

		var name = target.Caption.Trim();
		if (name.Length == 0)
			return;

		ChatPrefixRequested?.Invoke(name);
	}
}
