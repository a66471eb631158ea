/*
 * Builds one slide-captcha round: Rebuild loads a scene as Origin plus a cloned Base, lets
 * SlideCaptchaMath cut the hole at TargetX, and paints View; Paint then redraws View for the
 * current SlideX.
 */
using System;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

internal sealed class SlideCaptchaPuzzle
{
	public byte[] Origin { get; private set; }
	public byte[] Base { get; private set; }
	public readonly byte[] View = new byte[240000];
	public int TargetX { get; private set; }
	public int SlideX { get; set; }
	public bool Ready { get; private set; }

	public bool Rebuild(int targetX, Random random)
	{
		TargetX = targetX;
		SlideX = SlideCaptchaMath.StartingSlideX(targetX);
		Ready = false;
		Origin = null;
		Base = null;

		// With no usable scene, View gets a solid fill and Origin and Base stay null, so Paint
		// does nothing.
		if (!SlideCaptchaImages.TryPickScene(out byte[] sourceOrigin))
		{
			SlideCaptchaMath.FillSolid(View, 138, 180, 200);
			return false;
		}

		Origin = sourceOrigin;
		Base = (byte[])sourceOrigin.Clone();
		SlideCaptchaMath.ApplyHole(Origin, Base, TargetX, random);
		Paint(random);
		Ready = true;
		return true;
	}

	public void Paint(Random random)
	{
		if (Origin == null || Base == null) return;
		SlideCaptchaMath.Paint(Origin, Base, View, TargetX, SlideX, random);
	}
}
