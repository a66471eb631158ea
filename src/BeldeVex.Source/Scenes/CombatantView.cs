using BeldeVex.Domain;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes;

/// <summary>UI-only view of a combatant used by the combat status panel.
/// <para>
/// Why a separate struct: <see cref="EntityBrief"/> models target/description badges, and
/// <see cref="TPlayerInfo"/> models self-state, but the combat panel needs a flat snapshot that blends
/// both sources with self-only fields (current/max HP and MP). Keeping the merge here lets the panel
/// be a dumb display.
/// </para>
/// </summary>
public readonly struct CombatantView
{
	public string Name { get; init; }
	public uint AvatarId { get; init; }
	public uint AvatarUpdateTime { get; init; }

	/// <summary>Per-badge current limited to the allowed range (0..74).</summary>
	public int DisplayHp { get; init; }
	public int DisplayMp { get; init; }

	/// <summary>Unscaled current HP (self) — from <see cref="TPlayerInfo.Hp"/>.</summary>
	public int StatHp { get; init; }

	/// <summary>Max HP (self) from <see cref="TPlayerInfo.MaxHp"/> when provided; otherwise inferred from <see cref="StatHp"/>.</summary>
	public int StatMaxHp { get; init; }

	/// <summary>Unscaled current MP (self) — from <see cref="TPlayerInfo.Mp"/>.</summary>
	public int StatMp { get; init; }

	/// <summary>Max MP (self) from <see cref="TPlayerInfo.MaxMp"/> when provided; otherwise inferred from <see cref="StatMp"/>.</summary>
	public int StatMaxMp { get; init; }

	public bool ShowMpBar { get; init; }
	public int Level { get; init; }
	public int ReligionLevel { get; init; }
	public int Religion { get; init; }
	public int ReligionStatus { get; init; }

	/// <summary>Clan id for glyph lookup (self: <see cref="TPlayerInfo.ClanID"/>; local badge layout: <see cref="EntityBrief.ClanId"/>).</summary>
	public int ClanId { get; init; }

	/// <summary>Clan rank/range for signet glyph (self: <see cref="TPlayerInfo.ClanRange"/>; target: <see cref="EntityBrief.ClanRange"/>).</summary>
	public int ClanRange { get; init; }

	/// <summary>Werewolf status — from <see cref="TPlayerInfo.WolfStatus"/> (self) or <see cref="EntityBrief.WolfStatus"/> (badge mask) for targets.</summary>
	public int WolfStatus { get; init; }

	public bool IsGroupLeader { get; init; }
	public int PersId { get; init; }
	public int BossType { get; init; }
	public int DrawState { get; init; }
	public bool IsFamil { get; init; }

	public CombatantMarkSource ToMarkSource() => new()
	{
		PersId = PersId,
		Name = Name,
		AvatarId = AvatarId,
		Religion = Religion,
		GroupLeader = IsGroupLeader,
		BossType = BossType,
		DrawState = DrawState
	};

	public static CombatantView FromEntity(EntityBrief entity)
	{
		return new CombatantView
		{
			Name = entity.Caption,
			AvatarId = entity.AvatarId,
			AvatarUpdateTime = entity.AvatarUpdateTime,
			DisplayHp = entity.DisplayHp,
			DisplayMp = entity.DisplayMp,
			StatHp = entity.DisplayHp,
			StatMaxHp = 74,
			StatMp = entity.DisplayMp,
			StatMaxMp = 74,
			ShowMpBar = true,
			Level = entity.Level,
			ReligionLevel = entity.ReligionLevel,
			Religion = entity.Religion,
			ReligionStatus = entity.ReligionStatus,
			ClanId = entity.ClanId,
			ClanRange = entity.ClanRange,
			WolfStatus = entity.WolfStatus,
			IsGroupLeader = entity.IsGroupLeader,
			PersId = entity.PersId,
			BossType = entity.BossType,
			DrawState = entity.DrawState,
			IsFamil = entity.IsFamil
		};
	}

	/// <param name="onLocation">The player's entity on the current location — source of avatar,
	/// level, religion and scaled HP/MP.</param>
	public static CombatantView FromPlayer(
		TPlayerInfo player,
		EntityBrief? onLocation,
		OnlinePlayerEntry? onlineSelf = null)
	{
		if (onLocation is not null)
		{
			CombatantView baseview = FromEntity(onLocation);
			CombatantView playerview = baseview with
			{
				Name = player.Name,
				AvatarId = player.AvatarId > 0
					? player.AvatarId
					: baseview.AvatarId,
				AvatarUpdateTime = player.AvatarUpdateTime > 0
					? player.AvatarUpdateTime
					: baseview.AvatarUpdateTime,
				DisplayHp = player.MaxHp > 0
					? ScaleStat(player.Hp, player.MaxHp)
					: baseview.DisplayHp,
				DisplayMp = player.MaxMp > 0
					? ScaleStat(player.Mp, player.MaxMp)
					: baseview.DisplayMp,
				StatHp = player.Hp,
				StatMaxHp = ResolveStatMax(player.MaxHp, player.Hp),
				StatMp = player.Mp,
				StatMaxMp = ResolveStatMax(player.MaxMp, player.Mp),
				ShowMpBar = player.MaxMp > 0 || player.Mp > 0 || baseview.ShowMpBar,
				Level = player.Level > 0
					? player.Level
					: baseview.Level,
				ReligionLevel = player.ReligionLevel > 0
					? player.ReligionLevel
					: baseview.ReligionLevel,
				Religion = player.Religion > 0
					? player.Religion
					: baseview.Religion,
				ReligionStatus = player.ReligionStatus > 0
					? player.ReligionStatus
					: baseview.ReligionStatus,
				ClanId = PickFirstPositive(
					player.ClanID,
					baseview.ClanId,
					onlineSelf?.ClanId ?? 0),
				ClanRange = PickFirstPositive(
					player.ClanRange,
					baseview.ClanRange,
					onlineSelf?.ClanRange ?? 0),
				WolfStatus = PickFirstPositive(
					player.WolfStatus,
					baseview.WolfStatus),
				IsGroupLeader = player.IsGroupLeader
					|| baseview.IsGroupLeader,
				PersId = player.ID > 0
					? player.ID
					: baseview.PersId,
				DrawState = player.DrawState | baseview.DrawState,
				IsFamil = false
			};
			return playerview;
		}

		return new CombatantView
		{
			Name = player.Name,
			AvatarId = player.AvatarId,
			AvatarUpdateTime = player.AvatarUpdateTime,
			DisplayHp = ScaleStat(player.Hp, player.MaxHp),
			DisplayMp = ScaleStat(player.Mp, player.MaxMp),
			StatHp = player.Hp,
			StatMaxHp = ResolveStatMax(player.MaxHp, player.Hp),
			StatMp = player.Mp,
			StatMaxMp = ResolveStatMax(player.MaxMp, player.Mp),
			ShowMpBar = player.Mp > 0,
			Level = player.Level,
			ReligionLevel = player.ReligionLevel,
			Religion = player.Religion,
			ReligionStatus = player.ReligionStatus,
			ClanId = PickFirstPositive(
				player.ClanID,
				onlineSelf?.ClanId ?? 0,
				0),
			ClanRange = PickFirstPositive(
				player.ClanRange,
				onlineSelf?.ClanRange ?? 0,
				0),
			WolfStatus = player.WolfStatus,
			IsGroupLeader = player.IsGroupLeader,
			PersId = player.ID,
			DrawState = player.DrawState
		};
	}

	private static int PickFirstPositive(
		int primary,
		int secondary,
		int tertiary = 0)
	{
		if (primary > 0)
			return primary;
		if (secondary > 0)
			return secondary;
		if (tertiary > 0)
			return tertiary;
		return 0;
	}

	private static int ScaleStat(int current, int max)
	{
		if (max <= 0)
			return Mathf.Clamp(current, 0, 74);
		return Mathf.Clamp(
			current * 74 / (max + 1),
			0,
			74);
	}

	private static int ResolveStatMax(int max, int current)
	{
		if (max <= 0)
			return Mathf.Max(current, 1);
		return max;
	}
}
