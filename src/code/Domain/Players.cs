/*
 * Enums for player modes and list sorting, plus bit flags for special player roles.
 */
namespace BeldeVex.Domain;

public enum OnlinePlayerUserMode
{
	None,
	Own,
	Friend,
	Ignored,
	Enemy,
	Student,
}

public enum PlayerListSortMode
{
	Level,
	Name,
	Religion,
	Clans,
	ReligionLevel,
}

public static class PlayerListSpecialMask
{
	/// <summary>
	/// Hero and Moderator share bit 1, so testing either flag matches the same bit.
	/// </summary>
	public const int Hero = 1;
	public const int Moderator = 1;
	public const int Dealer = 2;
	public const int Admin = 4;
	public const int Trader = 16;
	public const int Helper = 32;
	public const int Justice = 64;
	public const int MJustice = 128;
	public const int Pastor = 256;
	public const int Silent = 512;
	public const int Katorga = 1024;
	public const int MModer = 2048;
	public const int Referee = 4096;
	/// <summary>
	/// 8183 sets every bit from 1 to 4096 except 8, so it covers each flag above.
	/// </summary>
	public const int StaffAlwaysVisible = 8183;
	/// <summary>
	/// 2087 is 2048 + 32 + 4 + 2 + 1: MModer, Helper, Admin, Dealer and the shared Hero/Moderator
	/// bit.
	/// </summary>
	public const int StaffChat = 2087;
}
