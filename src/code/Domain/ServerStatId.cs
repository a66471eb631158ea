/*
 * Integer stat ids, with a protocol version, the highest id and a per-row field count.
 */
namespace BeldeVex.Domain;

public static class ServerStatId
{
	public const int ProtocolVersion = 3;
	/// <summary>
	/// Equals the highest id here, MaxMDam. The ids run 1 to 19 and then jump to 24 and 25, so an
	/// array indexed directly by id needs 26 slots.
	/// </summary>
	public const int IdMax = 25;
	public const int FieldsPerRow = 7;
	public const int Con = 1;
	public const int Str = 2;
	public const int Dex = 3;
	public const int Int = 4;
	public const int MinDam = 5;
	public const int Abs = 6;
	public const int ChTh = 7;
	public const int Ac = 8;
	public const int ChTc = 9;
	public const int MDam = 10;
	public const int Hp = 11;
	public const int Mp = 12;
	public const int HpRegen = 13;
	public const int MpRegen = 14;
	public const int FireResist = 15;
	public const int ColdResist = 16;
	public const int LightResist = 17;
	public const int MaxDam = 18;
	public const int MaxWeight = 19;
	public const int MinMDam = 24;
	public const int MaxMDam = 25;
}
