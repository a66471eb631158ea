/*
 * Pixel math for a slide-puzzle captcha on a 300×200 RGBA byte buffer. ApplyHole writes a shifted,
 * noisy copy of the piece area at the target x into a base image. Paint composes each frame from
 * that base, copies the piece from the origin at the current slide x and shades its outline. Noise
 * plus Nudge keep written pixels from exactly equalling their left or upper neighbour.
 */
using System;

namespace BeldeVex.Domain;

/// <summary>
/// Geometry and pixel helpers for the sliding-piece captcha.
/// </summary>
public static class SlideCaptchaMath
{
	public const int ImageWidth = 300;
	public const int ImageHeight = 200;
	public const int PieceWidth = 48;
	public const int PieceHeight = 64;
	public const int PieceTop = 68;
	public const int XMin = 25;
	public const int XMax = 250;
	public const int XMid = 137;
	/// <summary>
	/// 4 bytes per pixel: 300 × 200 × 4 = 240000.
	/// </summary>
	public const int ByteCount = ImageWidth * ImageHeight * 4;

	/// <summary>
	/// Starts on the far side of the middle from the target: a target of 100 starts at 250, and a
	/// target of 200 starts at 25.
	/// </summary>
	public static int StartingSlideX(int targetX) => targetX < XMid ? XMax : XMin;

	public static int ClampSlide(int x) => x < XMin ? XMin : x > XMax ? XMax : x;

	/// <summary>
	/// Row-major RGBA: pixel (2, 1) starts at (300 + 2) × 4 = 1208.
	/// </summary>
	public static int Offset(int x, int y) => (y * ImageWidth + x) * 4;

	public static void FillSolid(byte[] view, byte red, byte green, byte blue)
	{
		for (int i = 0; i < view.Length; i += 4)
		{
			view[i] = red;
			view[i + 1] = green;
			view[i + 2] = blue;
			view[i + 3] = 255;
		}
	}

	/// <summary>
	/// Mean RGB luminance of the border ring around the target piece.
	/// </summary>
	public static int RingLuma(ReadOnlySpan<byte> origin, int leftX)
	{
		// Samples the one-pixel ring just outside the piece: 50 pixels above, 50 below and 64 on
		// each side, giving count 228. leftX must be at least 1 and leftX + 48 at most 299 to stay
		// in bounds.
		int sum = 0;
		int count = 0;

		int leftSample = leftX - 1;
		int rightSample = leftX + PieceWidth;
		int topSample = PieceTop - 1;
		int bottomSample = PieceTop + PieceHeight;

		for (int x = leftSample; x <= rightSample; x++)
		{
			AddChannels(origin, x, topSample, ref sum);

			count++;
		}

		for (int x = leftSample; x <= rightSample; x++)
		{
			AddChannels(origin, x, bottomSample, ref sum);

			count++;
		}

		for (int y = PieceTop; y <= PieceTop + PieceHeight - 1; y++)
		{
			AddChannels(origin, leftSample, y, ref sum);

			AddChannels(origin, rightSample, y, ref sum);

			count += 2;
		}

		if (count == 0)
			return 128;

		return sum / (count * 3);
	}

	/// <summary>Write the target cavity into the destination image buffer.</summary>
	public static void ApplyHole(ReadOnlySpan<byte> origin, byte[] dest, int leftX, Random random)
	{
		int luma = RingLuma(origin, leftX);
		// Dark surroundings (below 48) get a lighter hole, and others a darker one.
		int holeBrightness = luma < 48 ? 24 : -32;
		Span<byte> pixel = stackalloc byte[4];
		for (int y = PieceTop; y <= PieceTop + PieceHeight - 1; y++)
			for (int x = leftX; x <= leftX + PieceWidth - 1; x++)
			{
				int originIndex = Offset(x, y);
				int blendIndex = x > 0 ? Offset(x - 1, y) : originIndex;
				// Each channel blends the pixel 3:1 with its left neighbour, adds the brightness
				// shift and noise from -12 to +12, then clamps.
				pixel[0] = ClampByte(((origin[originIndex] * 3 + origin[blendIndex]) / 4) + holeBrightness + random.Next(XMin) - 12);
				pixel[1] = ClampByte(((origin[originIndex + 1] * 3 + origin[blendIndex + 1]) / 4) + holeBrightness + random.Next(XMin) - 12);
				pixel[2] = ClampByte(((origin[originIndex + 2] * 3 + origin[blendIndex + 2]) / 4) + holeBrightness + random.Next(XMin) - 12);
				pixel[3] = 255;
				// The checks run in a fixed order: a match with the left neighbour bumps red, a
				// match with the pixel above bumps green, and a left match after that bumps blue.
				if (x > 0)
					Nudge(pixel, dest, Offset(x - 1, y), 0);

				if (y > 0)
					Nudge(pixel, dest, Offset(x, y - 1), 1);

				if (x > 0)
					Nudge(pixel, dest, Offset(x - 1, y), 2);

				dest[originIndex] = pixel[0];
				dest[originIndex + 1] = pixel[1];
				dest[originIndex + 2] = pixel[2];
				dest[originIndex + 3] = 255;
			}
	}

	public static void Paint(ReadOnlySpan<byte> origin, ReadOnlySpan<byte> baseImage, byte[] view, int targetX, int slideX, Random random)
	{
		// The base image should already carry the hole; the piece and its edge are drawn over a
		// fresh copy each frame.
		baseImage.CopyTo(view);
		CopyPiece(origin, view, targetX, slideX);
		ShadePieceEdge(view, slideX, PieceTop, slideX + PieceWidth - 1, PieceTop + PieceHeight - 1, random);
	}

	/// <summary>
	/// Copies the 48-pixel rows one at a time (192 bytes each), because rows are not contiguous in
	/// the 300-pixel-wide buffer.
	/// </summary>
	public static void CopyPiece(ReadOnlySpan<byte> origin, byte[] view, int targetX, int slideX)
	{
		const int pieceRowBytes = PieceWidth * 4;
		for (int row = 0; row < PieceHeight; row++)
		{
			int y = PieceTop + row;
			origin.Slice(Offset(targetX, y), pieceRowBytes).CopyTo(view.AsSpan(Offset(slideX, y), pieceRowBytes));
		}
	}

	/// <summary>
	/// Only outline pixels change: each channel drops by 55 with noise from -10 to +10, and alpha
	/// is untouched.
	/// </summary>
	public static void ShadePieceEdge(byte[] view, int left, int top, int right, int bottom, Random random)
	{
		Span<byte> pixel = stackalloc byte[3];
		for (int y = top; y <= bottom; y++)
			for (int x = left; x <= right; x++)
				if (y == top || y == bottom || x == left || x == right)
				{
					int index = Offset(x, y);
					pixel[0] = ClampByte(view[index] - 55 + random.Next(21) - 10);
					pixel[1] = ClampByte(view[index + 1] - 55 + random.Next(21) - 10);
					pixel[2] = ClampByte(view[index + 2] - 55 + random.Next(21) - 10);
					if (x > 0)
						Nudge(pixel, view, Offset(x - 1, y), 0);

					if (y > 0)
						Nudge(pixel, view, Offset(x, y - 1), 1);

					view[index] = pixel[0];
					view[index + 1] = pixel[1];
					view[index + 2] = pixel[2];
				}
	}

	private static void AddChannels(ReadOnlySpan<byte> image, int x, int y, ref int sum)
	{
		int index = Offset(x, y);
		sum += image[index] + image[index + 1] + image[index + 2];
	}

	/// <summary>
	/// Acts only when all three channels equal the other pixel: the chosen channel moves by 1,
	/// downward when it is already 255, so the two pixels differ.
	/// </summary>
	private static void Nudge(Span<byte> pixel, byte[] image, int otherIndex, int channel)
	{
		if (pixel[0] != image[otherIndex] || pixel[1] != image[otherIndex + 1] || pixel[2] != image[otherIndex + 2])
			return;

		if (pixel[channel] < byte.MaxValue)
			pixel[channel]++;
		else
			pixel[channel]--;
	}

	/// <summary>
	/// Saturates to the byte range: -7 gives 0 and 300 gives 255.
	/// </summary>
	private static byte ClampByte(int value) => value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value;
}
