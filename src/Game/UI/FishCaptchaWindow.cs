/*
 * Runs the fishing captcha on the client. A server event opens one shared window, which lays out
 * fish and decoy tokens on a 700x700 stage, adds up the marks of the tokens the player chooses and
 * sends that sum to the server once. OpenFromServer creates the window under the scene root on
 * first use and hands it the fish ids. If the window is not ready yet, the ids wait in
 * _pendingFish until _Ready builds the stage. Each round runs BeginRound, then LayoutRound,
 * ApplyLocale and Present. Submit, Escape, the close buttons and a session reset all hide the
 * window, but only Submit sends.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// The fishing captcha. Up to five fish named by the server and seven decoys
/// are placed on free cells of a 28-cell grid; the marks of the tokens the
/// player picks are summed and sent to the server as the answer.
/// </summary>
public partial class FishCaptchaWindow : Window
{
	/// <summary>
	/// Requested popup width and height; the stage itself stays 700x700 and is scaled into whatever
	/// content area results.
	/// </summary>
	private const int DialogSize = 900;
	private const int ContentPadding = 4;

	/// <summary>
	/// Folder in which LoadArt looks up every PNG, both as an imported resource and, through
	/// GlobalizePath, as a plain file.
	/// </summary>
	private const string ArtRoot = "res://assets/ui/fishing/";
	private static readonly Color FormColor = new(0.941f, 0.941f, 0.941f, 1f);

	// Sky gradients (vertical, top -> bottom); one is picked at random per round.
	private static readonly (Color Top, Color Bottom)[] Skies =
	[
		(Colors.White, Colors.White),
		(new Color(1.0f, 0.54901963f, 0.0f), new Color(1.0f, 0.84313726f, 0.0f)),
		(new Color(0.6862745f, 0.93333334f, 0.93333334f), new Color(0.6901961f, 0.8784314f, 0.9019608f)),
		(new Color(0.84705883f, 0.7490196f, 0.84705883f), new Color(1.0f, 0.7529412f, 0.79607844f)),
		(new Color(0.98039216f, 0.92156863f, 0.84313726f), new Color(0.9607843f, 0.87058824f, 0.7019608f)),
		(new Color(0.6901961f, 0.8784314f, 0.9019608f), new Color(0.8784314f, 1.0f, 1.0f)),
		(new Color(0.972549f, 0.972549f, 1.0f), new Color(0.49803922f, 1.0f, 0.83137256f)),
		(new Color(0.6901961f, 0.8784314f, 0.9019608f), new Color(0.6862745f, 0.93333334f, 0.93333334f)),
		(new Color(0.0f, 0.0f, 0.54509807f), new Color(0.9607843f, 1.0f, 0.98039216f)),
		(new Color(0.6627451f, 0.6627451f, 0.6627451f), Colors.White),
	];

	/// <summary>
	/// The one live window, which EnsureInstance reuses while the node is valid; _ExitTree clears
	/// it so the next event builds a fresh window.
	/// </summary>
	private static FishCaptchaWindow _instance;

	/// <summary>
	/// Entry point for a server "fish" event. Creates the window lazily the
	/// first time the captcha fires.
	/// </summary>
	public static void OpenFromServer(int[] fishIds)
	{
		// Null when there is no valid session or scene root, and the event is then dropped.
		var window = EnsureInstance();
		window?.Offer(fishIds);
	}

	private static FishCaptchaWindow EnsureInstance()
	{
		if (_instance != null && GodotObject.IsInstanceValid(_instance))
		{
			return _instance;
		}

		if (GameSession.Instance == null || !GodotObject.IsInstanceValid(GameSession.Instance))
		{
			return null;
		}

		var root = GameSession.Instance.GetTree()?.Root;
		if (root == null)
		{
			return null;
		}

		// Adding the window under the root triggers _EnterTree and _Ready; Offer covers the case
		// where _Ready has not run yet.
		var window = new FishCaptchaWindow();
		root.AddChild(window);
		_instance = window;
		return window;
	}

	private readonly Random _random = new();
	/// <summary>
	/// Indexed by mark minus one, so Fish1.png carries mark 1 at index 0, up to Fish9.png with mark
	/// 9.
	/// </summary>
	private readonly FishCaptchaToken[] _fish = new FishCaptchaToken[9];
	/// <summary>
	/// Decoys carry marks 10 to 15, so any single decoy adds more than any single fish.
	/// </summary>
	private readonly FishCaptchaToken[] _decoys = new FishCaptchaToken[6];
	/// <summary>
	/// Sized to the eight positions in AddUniqueRow; LayoutScenery shows one of them per round.
	/// </summary>
	private readonly TextureRect[] _uniques = new TextureRect[8];
	private readonly TextureRect[] _weeds = new TextureRect[5];
	/// <summary>
	/// Shared by all windows and built on the first SkyTexture call.
	/// </summary>
	private static ImageTexture[] _skyTextures;

	private WorldState _world;
	private PopupFrameShell _frameShell;
	private Control _host;
	private Control _stage;
	private TextureRect _sky;
	private TextureRect _fisherShip;
	private TextureRect _fisherShore;
	private Label _prompt;
	private FishCaptchaConfirmButton _confirm;
	/// <summary>
	/// Ids that arrived before _Ready; a second Offer before then replaces them.
	/// </summary>
	private int[] _pendingFish;
	/// <summary>
	/// Running total of the chosen marks for this round; BeginRound resets it and only Submit reads
	/// it.
	/// </summary>
	private int _markSum;
	/// <summary>
	/// Set once an answer is sent, which blocks further picks and sends until the next BeginRound.
	/// </summary>
	private bool _sent;

	/// <summary>
	/// Shows the window now, or once it is ready.
	/// </summary>
	public void Offer(int[] fishIds)
	{
		// Before _Ready has run, keep the ids for it to pick up.
		if (!IsNodeReady())
		{
			_pendingFish = fishIds;
			return;
		}

		BeginRound(fishIds);
	}

	public override void _EnterTree()
	{
		// Stays hidden until a round is presented.
		Visible = false;
	}

	public override void _Ready()
	{
		// Relies on a live session, which EnsureInstance checks before it creates the window.
		_world = GameSession.Instance.World;
		_world.SessionReset += OnSessionReset;
		if (GameLocale.Instance != null)
		{
			GameLocale.Instance.LocaleChanged += OnLocaleChanged;
		}

		BuildWindow();

		// Both the window's own close and the frame's close button only hide the window; neither
		// sends an answer.
		CloseRequested += Dismiss;
		_frameShell.CloseRequested += Dismiss;

		if (_pendingFish != null)
		{
			// Cleared before BeginRound so the same ids are never replayed.
			var pending = _pendingFish;
			_pendingFish = null;
			BeginRound(pending);
		}
	}

	public override void _ExitTree()
	{
		if (_world != null)
		{
			_world.SessionReset -= OnSessionReset;
		}

		if (GameLocale.Instance != null)
		{
			GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
		}

		// Clears the static only when it points to this window, so an older node leaving the tree
		// cannot drop a newer one.
		if (_instance == this)
		{
			_instance = null;
		}

		base._ExitTree();
	}

	public override void _Input(InputEvent @event)
	{
		if (!Visible)
		{
			return;
		}

		if (@event is not InputEventKey key || !key.Pressed)
		{
			return;
		}

		// Auto-repeat of a held Escape is ignored; only the first press dismisses.
		if (!key.Echo && key.Keycode == Key.Escape)
		{
			Dismiss();
		}

		// Reached for every key press while visible, so keys never fall through to the game behind
		// the captcha.
		GetViewport().SetInputAsHandled();
	}

	private void BeginRound(int[] fishIds)
	{
		// A new round starts fresh even if the last one was sent or abandoned, which re-arms picks
		// and the confirm button.
		_sent = false;
		_markSum = 0;
		_confirm.Enabled = true;

		// Tokens are placed before the window shows; ApplyLocale refreshes texts that
		// OnLocaleChanged skips while hidden.
		LayoutRound(fishIds);
		ApplyLocale();
		Present();
	}

	private void BuildWindow()
	{
		Unresizable = true;
		FramedPopupWindow.ApplyModal(this, false);

		_frameShell = FramedPopupWindow.Mount(this, "BeldeVex");

		var content = new MarginContainer();
		content.AddThemeConstantOverride("margin_left", ContentPadding);
		content.AddThemeConstantOverride("margin_top", ContentPadding);
		content.AddThemeConstantOverride("margin_right", ContentPadding);
		content.AddThemeConstantOverride("margin_bottom", ContentPadding);
		_frameShell.SetContent(content);

		// Host covers the content area; the 700x700 stage is scaled to fit
		// and re-fitted whenever the host resizes.
		_host = new Control { ClipContents = true, MouseFilter = Control.MouseFilterEnum.Stop };
		_host.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		// Every host resize rescales the stage through FitStage.
		_host.Resized += FitStage;
		content.AddChild(_host);

		// The stage itself takes no mouse input; its token and button children take clicks
		// themselves, and the host stops the rest.
		_stage = new Control { Size = new Vector2(700, 700), ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
		_host.AddChild(_stage);

		var background = new ColorRect { Color = FormColor, Size = _stage.Size, MouseFilter = Control.MouseFilterEnum.Ignore };
		_stage.AddChild(background);

		// Sky fills the top 275px.
		_sky = new TextureRect
		{
			Texture = SkyTexture(0),
			Size = new Vector2(700, 275),
			StretchMode = TextureRect.StretchModeEnum.Scale,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		_stage.AddChild(_sky);

		// Forced to the full 700x700 and added after the sky, so it lies over it.
		AddArt("Image2.png", Vector2.Zero, new Vector2(700, 700));
		// Only one of the two fishers is visible per round, as chosen in LayoutScenery.
		_fisherShip = AddArt("Fisher1.png", new Vector2(272, 160));
		_fisherShore = AddArt("Fisher2.png", new Vector2(549, 114));

		AddUniqueRow();
		AddWeedRow();
		AddTokens();
		AddPrompt();
		AddConfirm();
	}

	private void AddUniqueRow()
	{
		Vector2[] positions =
		[
			new Vector2(8, 184),
			new Vector2(13, 467),
			new Vector2(173, 555),
			new Vector2(277, 579),
			new Vector2(373, 579),
			new Vector2(421, 547),
			new Vector2(493, 579),
			new Vector2(621, 571),
		];
		for (var i = 0; i < positions.Length; i++)
		{
			_uniques[i] = AddArt($"Unique{i + 1}.png", positions[i]);
		}
	}

	private void AddWeedRow()
	{
		Vector2[] positions =
		[
			new Vector2(61, 539), new Vector2(181, 563), new Vector2(357, 579), new Vector2(493, 587), new Vector2(613, 555),
		];
		for (var i = 0; i < positions.Length; i++)
		{
			_weeds[i] = AddArt($"Vodorosli{i + 1}.png", positions[i]);
		}
	}

	private void AddTokens()
	{
		for (var i = 0; i < _fish.Length; i++)
		{
			// Tokens are created once and reused every round; LayoutRound only resets, moves and
			// shows them.
			_fish[i] = AddToken($"Fish{i + 1}.png", i + 1, new Vector2(80, 64));
		}

		for (var i = 0; i < _decoys.Length; i++)
		{
			_decoys[i] = AddToken($"NotFish{i + 1}.png", 10 + i, new Vector2(80, 64));
		}
	}

	private void AddPrompt()
	{
		_prompt = new Label
		{
			Position = new Vector2(12, 640),
			Size = new Vector2(676, 24),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		_prompt.AddThemeFontSizeOverride("font_size", 16);
		_prompt.AddThemeColorOverride("font_color", Colors.White);
		_prompt.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.85f));
		_prompt.AddThemeConstantOverride("shadow_offset_x", 1);
		_prompt.AddThemeConstantOverride("shadow_offset_y", 1);
		// The bold look comes from emboldening the fallback font, since no font file is loaded.
		var font = new FontVariation { BaseFont = ThemeDB.FallbackFont, VariationEmbolden = 0.8f };
		_prompt.AddThemeFontOverride("font", font);
		_stage.AddChild(_prompt);
	}

	private void AddConfirm()
	{
		_confirm = new FishCaptchaConfirmButton();
		_confirm.Position = new Vector2(265, 666);
		_confirm.Pressed += Submit;
		_stage.AddChild(_confirm);
	}

	private FishCaptchaToken AddToken(string file, int mark, Vector2 fallbackSize)
	{
		var texture = LoadArt(file);
		// A missing texture still gives the token an 80x64 box.
		var size = texture?.GetSize() ?? fallbackSize;
		var token = new FishCaptchaToken(texture, mark, size);
		token.Chosen += OnTokenChosen;
		token.ResetForRound();
		_stage.AddChild(token);
		return token;
	}

	private TextureRect AddArt(string file, Vector2 position, Vector2 forcedSize = default)
	{
		var texture = LoadArt(file);
		// A default (zero) forcedSize means the texture's size; with no texture the rect is
		// zero-sized.
		var size = forcedSize != default ? forcedSize : (texture?.GetSize() ?? Vector2.Zero);
		var art = new TextureRect
		{
			Texture = texture,
			Position = position,
			Size = size,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		_stage.AddChild(art);
		return art;
	}

	/// <summary>
	/// PNG lookup: the imported resource (res://) first, then the raw file
	/// from disk.
	/// </summary>
	private static Texture2D LoadArt(string file)
	{
		var resourcePath = ArtRoot + file;
		if (ResourceLoader.Exists(resourcePath) && GD.Load<Texture2D>(resourcePath) is {} imported)
		{
			return imported;
		}

		var image = new Image();
		// Falls back to decoding the file from disk and returns null if that fails too, which
		// callers treat as missing art.
		return image.Load(ProjectSettings.GlobalizePath(resourcePath)) != Error.Ok ? null : ImageTexture.CreateFromImage(image);
	}

	private void LayoutRound(int[] fishIds)
	{
		// One flag per cell; FishCaptchaMath.CellOrigin turns a cell index into stage coordinates.
		var occupied = new bool[28];

		foreach (var token in _fish)
		{
			token.ResetForRound();
		}

		foreach (var token in _decoys)
		{
			token.ResetForRound();
		}

		// Catchables in random free cells (marks are 1..9); only the first
		// five ids the server named are placed.
		for (var i = 0; i < 5; i++)
		{
			// Missing or out-of-range ids become or stay invalid and are skipped. For example, ids
			// [3, 12, 7] place Fish3 and Fish7, and a repeated id moves the same token to a second
			// cell.
			var mark = fishIds != null && i < fishIds.Length ? fishIds[i] : 0;
			if (mark >= 1 && mark <= _fish.Length)
			{
				ShowOnCell(_fish[mark - 1], occupied);
			}
		}

		// Seven impostors in random free cells.
		for (var i = 0; i < 7; i++)
		{
			// Draws from six decoys with replacement, so a decoy drawn twice ends on its later
			// cell and at most six different decoys appear.
			ShowOnCell(_decoys[_random.Next(_decoys.Length)], occupied);
		}

		// Location type 29 shows the ship fisher; any other value shows the shore fisher.
		LayoutScenery(_world.Loc.LocType == 29);
	}

	private void ShowOnCell(FishCaptchaToken token, bool[] occupied)
	{
		// At most twelve placements go into 28 cells, so a cell is always found here; -1 would
		// come only from a full grid.
		var cell = PickFreeCell(occupied);
		if (cell < 0)
		{
			return;
		}

		FishCaptchaMath.CellOrigin(cell, out var x, out var y);
		token.ResetForRound();
		token.Position = new Vector2(x, y);
		token.Visible = true;
		occupied[cell] = true;
	}

	private int PickFreeCell(bool[] occupied)
	{
		// 28 cells, at most 12 tokens: random probing finds a hole almost at once.
		for (var attempt = 0; attempt < 56; attempt++)
		{
			var cell = _random.Next(28);
			if (!occupied[cell])
			{
				return cell;
			}
		}

		// After 56 random misses, a linear scan takes the lowest free cell.
		for (var cell = 0; cell < occupied.Length; cell++)
		{
			if (!occupied[cell])
			{
				return cell;
			}
		}

		return -1;
	}

	private void LayoutScenery(bool onShip)
	{
		_fisherShip.Visible = onShip;
		_fisherShore.Visible = !onShip;

		// One random unique is shown; where it shares a spot with a weed,
		// that weed is hidden.
		foreach (var unique in _uniques)
		{
			unique.Visible = false;
		}

		foreach (var weed in _weeds)
		{
			weed.Visible = true;
		}

		// For example, Next returns 4: Unique5.png shows and weed index 2 (Vodorosli3.png) is
		// hidden. Indices 0, 3 and 5 hide no weed.
		var onWeed = _random.Next(_uniques.Length);
		_uniques[onWeed].Visible = true;
		var hidden = onWeed switch
		{
			1 => 0,
			2 => 1,
			4 => 2,
			6 => 3,
			7 => 4,
			_ => -1,
		};
		if (hidden >= 0)
		{
			_weeds[hidden].Visible = false;
		}

		_sky.Texture = SkyTexture(_random.Next(Skies.Length));
	}

	private static ImageTexture SkyTexture(int index)
	{
		_skyTextures ??= BuildSkies();
		// An out-of-range index falls back to the first, plain white sky.
		return _skyTextures[index >= 0 && index < _skyTextures.Length ? index : 0];
	}

	private static ImageTexture[] BuildSkies()
	{
		var textures = new ImageTexture[Skies.Length];
		for (var i = 0; i < Skies.Length; i++)
		{
			// A 2x64 strip that the sky rect stretches to 700x275. Dividing by 63 makes row 0
			// exactly Top and row 63 exactly Bottom; row 21 lies a third of the way.
			var image = Image.CreateEmpty(2, 64, false, Image.Format.Rgba8);
			var (top, bottom) = Skies[i];
			for (var row = 0; row < 64; row++)
			{
				var color = top.Lerp(bottom, row / 63f);
				image.SetPixel(0, row, color);
				image.SetPixel(1, row, color);
			}

			textures[i] = ImageTexture.CreateFromImage(image);
		}

		return textures;
	}

	private void OnTokenChosen(FishCaptchaToken token)
	{
		if (_sent)
		{
			return;
		}

		// Each Chosen event adds the token's mark. Picking Fish3 and Fish7 gives 10, and adding
		// NotFish1 makes 20.
		_markSum += token.Mark;
	}

	private void Submit()
	{
		if (_sent)
		{
			return;
		}

		var connect = GameSession.Instance?.ConnectDialog;
		// With no connection the round stays unsent, so pressing again retries.
		if (connect == null)
		{
			return;
		}

		_sent = true;
		_confirm.Enabled = false;
		// Sent as the "fcap" command with the one string FishCaptchaMath.BuildAnswer makes from
		// the sum.
		connect.AddCommand("fcap", new[] { FishCaptchaMath.BuildAnswer(_markSum) });
		Hide();
	}

	private void Present()
	{
		FramedPopupWindow.PopupCenteredClamped(this, DialogSize, DialogSize);
		Show();
		GrabFocus();
		// Deferred so the host has its new popup size before fitting; the Resized hook covers
		// later changes.
		CallDeferred(MethodName.FitStage);
	}

	private void FitStage()
	{
		if (!GodotObject.IsInstanceValid(_host) || !GodotObject.IsInstanceValid(_stage))
		{
			return;
		}

		var available = _host.Size;
		// Skips sizes under 2px, as before layout, so the stage is not scaled to nearly nothing.
		if (available.X < 2 || available.Y < 2)
		{
			return;
		}

		// Uniform scale set by the tighter axis, with the stage centred on the other. A host of
		// 892x860 gives a scale of about 1.229, an 860px stage and a 16px left offset.
		var scale = Mathf.Min(available.X / 700f, available.Y / 700f);
		_stage.Scale = new Vector2(scale, scale);
		var scaled = 700 * scale;
		_stage.Position = new Vector2((available.X - scaled) * 0.5f, (available.Y - scaled) * 0.5f);
	}

	private void ApplyLocale()
	{
		_prompt.Text = GameLocale.Tr("FISH_CAPTCHA_PROMPT");
		_confirm.Text = GameLocale.Tr("FISH_CAPTCHA_DONE");
	}

	private void OnLocaleChanged()
	{
		// Hidden windows skip this, because BeginRound applies the locale before showing.
		if (Visible)
		{
			ApplyLocale();
		}
	}

	private void OnSessionReset()
	{
		Dismiss();
	}

	private void Dismiss()
	{
		// Hiding keeps the window, its tokens and _instance for the next round, and sends nothing.
		Hide();
	}
}
