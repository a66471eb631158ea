/*
 * Draws a circular long-press progress ring sized and centered over a 75-unit slot. Setting
 * Progress clamps it to 0..1 and queues a redraw. _Draw paints a dark halo, a translucent track
 * and a gold arc that grows from the top.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>确认菜单当前项的环状长按进度。</summary>
public partial class LongPressProgressRing : Control
{
	private const float RingStrokeWidth = 6f;
	private const float RingOutsidePadding = 6f;
	private const float SlotSize = 75f;
	private const float PointerOuterRadius = 37.5f;

	private float _progress;

	public float Progress
	{
		get => _progress;
		set
		{
			_progress = Mathf.Clamp(value, 0f, 1f);
			QueueRedraw();
		}
	}

	public LongPressProgressRing()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		// 环用 ZAsRelative 留在同一 slot 的层级里。
		ZIndex = 10;
		ZAsRelative = true;
		// The diameter is (37.5 + 6 + 6) * 2 = 99, so the centering offset is (75 - 99) / 2 = -12
		// and the ring overhangs the slot by 12 on each side.
		float diameter = ComputeDiameter();
		CustomMinimumSize = Vector2.Zero;
		Size = new Vector2(diameter, diameter);
		Position = CenterOffsetInSlot();
	}

	/// <summary>环在 slot 内居中时的左上角偏移。</summary>
	public static Vector2 CenterOffsetInSlot()
	{
		return new Vector2(
			(SlotSize - ComputeDiameter()) * 0.5f,
			(SlotSize - ComputeDiameter()) * 0.5f);
	}

	private static float ComputeDiameter() =>
		(PointerOuterRadius + RingStrokeWidth + RingOutsidePadding) * 2f;

	public override void _Draw()
	{
		// Only the rect's size is used, so the center is local; at the default size it is (49.5,
		// 49.5).
		Rect2 rect = GetRect();
		Vector2 center = rect.Size * 0.5f;
		float outerRadius = PointerOuterRadius + RingStrokeWidth;

		// 底环外扩一圈半透明黑影，增强对比度。
		float trackPad = 3.6f;
		// The halo is centered on radius 43.5 + 3.6 = 47.1 with width 10, outside the 6-wide
		// track.
		DrawArc(center, outerRadius + trackPad, 0f, Mathf.Tau, 48,
			new Color(0f, 0f, 0f, 0.45f), 10f, true);

		Color trackColor = new Color(1f, 1f, 1f, 0.35f);
		Color progressColor = new Color(1f, 0.82f, 0.15f, 1f);

		DrawArc(center, outerRadius, 0f, Mathf.Tau, 48, trackColor, RingStrokeWidth, true);

		if (_progress > 0f)
		{
			// -π/2 is the top of the circle, and with Godot's downward y axis increasing angles
			// sweep clockwise; progress 0.25 ends at angle 0, the right side.
			float startAngle = -Mathf.Pi * 0.5f;
			float endAngle = startAngle + Mathf.Tau * _progress;
			DrawArc(center, outerRadius, startAngle, endAngle, 48, progressColor, RingStrokeWidth, true);
		}
	}
}
