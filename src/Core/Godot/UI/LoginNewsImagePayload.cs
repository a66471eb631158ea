using Godot;

namespace BeldeVex.UI;

/// <summary>A decoded news image: a texture, or the frames of an animated GIF. Main thread only.</summary>
public sealed class LoginNewsImagePayload
{
	public Texture2D? StaticTexture { get; private init; }
	public SpriteFrames? AnimatedFrames { get; private init; }

	/// <summary>Decodes a cached file; null when it is not a readable image.</summary>
	public static LoginNewsImagePayload? LoadFromFile(string globalPath, string extension)
	{
		byte[] bytes;
		try
		{
			bytes = File.ReadAllBytes(globalPath);
		}
		catch (Exception)
		{
			return null;
		}

		if (bytes.Length == 0)
		{
			return null;
		}

		if (extension == ".gif")
		{
			SpriteFrames? frames = LoginNewsGifDecoder.TryCreateSpriteFrames(bytes);
			if (frames != null)
			{
				return new LoginNewsImagePayload { AnimatedFrames = frames };
			}

			ImageTexture? still = GifAnimationDecoder.TryDecode(bytes)?.DisplayTexture;
			return still != null ? new LoginNewsImagePayload { StaticTexture = still } : null;
		}

		Image image = new();
		Error error = extension switch
		{
			".png" => image.LoadPngFromBuffer(bytes),
			".jpg" or ".jpeg" => image.LoadJpgFromBuffer(bytes),
			_ => image.Load(globalPath),
		};
		if (error != Error.Ok || image.IsEmpty())
		{
			return null;
		}

		return new LoginNewsImagePayload { StaticTexture = ImageTexture.CreateFromImage(image) };
	}
}
