/*
 * Enums for chat: channels to view, channels to compose in, message kinds, send routes and server
 * message types. ChatChannel puts All ahead of the ChatMessageKind names, so the same name has a
 * numeric value one higher in ChatChannel.
 */
namespace BeldeVex.Domain;

public enum ChatChannel
{
	All,
	Combat,
	General,
	Private,
	Group,
	Alliance,
}

public enum ChatComposeChannel
{
	General,
	Private,
	Trade,
	Group,
	Clan,
	Alliance,
	Staff,
}

public enum ChatMessageKind
{
	Combat,
	General,
	Private,
	Group,
	Alliance,
}

public enum ChatSendRoute
{
	/// <summary>
	/// Numbering starts at 1, so the values run from Group 2 to Adult 7, and the default value 0
	/// names no member.
	/// </summary>
	Private = 1,
	Group,
	Clan,
	Ally,
	Trade,
	Moder,
	Adult,
}

/// <summary>
/// Each member has an explicit byte value, so reordering or adding members leaves every code
/// unchanged.
/// </summary>
public enum ServerChatMessageType : byte
{
	Say = 49,
	Private = 50,
	Info = 48,
	System = 52,
	Error = 66,
	Ally = 68,
	Auto = 58,
	Group = 59,
	Clan = 60,
	WarHand = 53,
	WarAMagic = 54,
	WarMagic = 55,
	WarAHand = 56,
	Tips = 57,
	WarSkill = 61,
	WarSpell = 62,
	WarASkill = 63,
	WarASpell = 64,
	Social = 65,
	TorgSay = 67,
}
