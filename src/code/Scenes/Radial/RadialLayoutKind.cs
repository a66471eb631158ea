/*
 * Radial layout shapes: a full circle, or a half circle to the right or left.
 */
namespace BeldeVex.Scenes.Radial;

public enum RadialLayoutKind
{
	FullCircle,
	SemiCircleRight,
	SemiCircleLeft,
}
