/*
 * Holds one UI skin's colours, layout sizes, textures and fonts, plus a few drawing helpers that
 * share them. Each texture and font is loaded on first access and kept in a static backing field,
 * so later reads reuse the same instance. The panel and chat-body helpers hand textures to
 * V6NinePatch.Draw with fixed corner margins. The card-frame helpers compute a frame rectangle
 * larger than its content so the frame's inner field lines up with the content. MapBarFill swaps
 * generic stat bar fills for this skin's fills by reference identity.
 */
using Godot;

namespace BeldeVex.UI;

public static class V6Ui
{
	public static readonly Color NameColor = new(0.957f, 0.894f, 0.761f, 1f); // #f4e4c2
	public static readonly Color TargetTitleColor = new(0.941f, 0.643f, 0.541f, 1f); // #f0a48a
	public static readonly Color HeadingColor = new(0.902f, 0.753f, 0.486f, 1f); // #e6c07c
	public static readonly Color ButtonTextColor = new(0.91f, 0.831f, 0.69f, 1f); // #e8d4b0
	/// <summary>
	/// Load prefixes this to every relative texture path, so those paths must not start with a
	/// slash; the fonts use their own absolute paths instead.
	/// </summary>
	private const string Root = "res://assets/ui/v6/";

	/// <summary>
	/// Used as all four nine-patch margins in DrawPanel, so a panel drawn smaller than twice this
	/// on an axis has overlapping corners.
	/// </summary>
	public const int PanelMargin = 24;
	public const int BarMargin = 8;
	public const float BarHeight = 22f;
	public const float LandscapeBarHeight = 28f;
	public const int BarFontSize = 16;
	public const float SlotTexSize = 112f;
	public const float SlotField = 10f;
	/// <summary>
	/// The slot area left after removing the field border on both sides: 112 - 2 * 10 = 92.
	/// </summary>
	public const float SlotVisible = SlotTexSize - SlotField * 2f;
	public const int SlotMargin = 22;
	public const int CardMargin = 14;
	/// <summary>
	/// Border width on each side of the card frame texture; CardFrameDest subtracts it twice from
	/// the texture size to get the inner field.
	/// </summary>
	public const float CardField = 8f;
	public const float CardTexWidth = 93f;
	public const float CardTexHeight = 147f;
	public const int ChatBodyMargin = 4;
	public const int ChatInputMargin = 9;
	public const float GemSize = 24f;
	public const float GemOverhang = 11f;
	public const float GoWidth = 132f;
	public const float GoHeight = 84f;
	public const float GoField = 18f;
	public const float SendWidth = 84f;
	public const float SendHeight = 82f;

	/// Scales the card frame texture so its inner field wraps the content rect, centred on it.
	public static Rect2 CardFrameDest(Rect2 content)
	{
		// With the current constants the inner field is 93 - 16 = 77 wide and 147 - 16 = 131 high.
		float innerW = CardTexWidth - CardField * 2f;
		float innerH = CardTexHeight - CardField * 2f;
		// Content smaller than one unit on either axis comes back unchanged instead of producing a
		// near-zero frame.
		if (innerW < 1f || innerH < 1f || content.Size.X < 1f || content.Size.Y < 1f)
			return content;
		// Scales by texture size over inner size, so the border grows with the content. For
		// example, 77x131 content gives a 93x147 frame, and 154-wide content gives a 186-wide
		// frame.
		float destW = content.Size.X * CardTexWidth / innerW;
		float destH = content.Size.Y * CardTexHeight / innerH;
		// Centres the frame on the content, so the offset is half the extra size: for 77x131
		// content at the origin the frame starts at (-8, -8).
		return new Rect2(
			content.Position.X - (destW - content.Size.X) * 0.5f,
			content.Position.Y - (destH - content.Size.Y) * 0.5f,
			destW,
			destH);
	}

	/// How far decorative inner borders should overshoot past the content rect on each side.
	public static Vector2 CardFrameBleed(Vector2 contentSize)
	{
		// With the content at the origin, the frame's negative position is exactly the overshoot
		// on each side; for 77x131 content the result is (8, 8).
		Rect2 frame = CardFrameDest(new Rect2(Vector2.Zero, contentSize));
		// Max keeps the result at zero or above, which covers the unchanged-content case where the
		// position is zero.
		return new Vector2(
			Mathf.Max(0f, -frame.Position.X),
			Mathf.Max(0f, -frame.Position.Y));
	}

	/// <summary>
	/// Each of these stays null until its public property is first read.
	/// </summary>
	private static Texture2D? _panelRed;
	private static Texture2D? _panelDark;
	private static Texture2D? _gemGold;
	private static Texture2D? _gemCrimson;
	private static Texture2D? _barFrame;
	private static Texture2D? _barHp;
	private static Texture2D? _barMp;
	private static Texture2D? _barExp;
	private static Texture2D? _barRelig;
	private static Texture2D? _barXp;
	private static Texture2D? _barReligion;
	private static Texture2D? _chatSendNormal;
	private static Texture2D? _chatSendPressed;
	private static Texture2D? _chatSendDisabled;
	private static Texture2D? _smileNormal;
	private static Texture2D? _smileDisabled;
	private static Texture2D? _cardNormal;
	private static Texture2D? _cardHover;
	private static Texture2D? _cardTarget;
	private static Texture2D? _cardAlly;
	private static Texture2D? _goNormal;
	private static Texture2D? _goHover;
	private static Texture2D? _goPressed;
	private static Texture2D? _goDisabled;
	private static Texture2D? _sendNormal;
	private static Texture2D? _sendHover;
	private static Texture2D? _sendPressed;
	private static Texture2D? _sendDisabled;
	private static Texture2D? _sendIcon;
	private static Texture2D? _chatBody;
	private static Texture2D? _chatInput;
	private static Texture2D? _chatInputFocus;
	private static Texture2D? _slotNormal;
	private static Texture2D? _slotHover;
	private static Texture2D? _slotPressed;
	private static Texture2D? _slotDrop;
	private static Texture2D? _slotReplace;
	private static Texture2D? _effectSocket;
	private static Texture2D? _effectFrame;
	private static Texture2D? _effectFrameCrimson;
	private static Texture2D? _effectFrameHighlight;
	private static Texture2D? _stone;
	private static Texture2D? _vignette;
	private static Texture2D? _ironNormal;
	private static Texture2D? _ironHover;
	private static Texture2D? _ironPressed;
	private static Texture2D? _ironActive;
	private static Texture2D? _ironDisabled;
	private static Texture2D? _iconDual;
	private static Texture2D? _iconSingle;
	private static Texture2D? _iconPlus;
	private static Texture2D? _iconChevronRight;
	private static Texture2D? _cardEmpty;
	private static Font? _titleFont;
	private static Font? _titleMediumFont;
	private static Font? _numberFont;

	/// <summary>
	/// The ??= assignment loads the texture on the first read and returns the cached field on every
	/// later read of the same property.
	/// </summary>
	public static Texture2D PanelRed => _panelRed ??= Load("panels/panel_red.png");
	public static Texture2D PanelDark => _panelDark ??= Load("panels/panel_dark.png");
	public static Texture2D GemGold => _gemGold ??= Load("frames/gem_gold.png");
	public static Texture2D GemCrimson => _gemCrimson ??= Load("frames/gem_crimson.png");
	public static Texture2D BarFrame => _barFrame ??= Load("bars/bar_frame.png");
	public static Texture2D BarHp => _barHp ??= Load("bars/bar_fill_hp.png");
	public static Texture2D BarMp => _barMp ??= Load("bars/bar_fill_mp.png");
	public static Texture2D BarExp => _barExp ??= Load("bars/bar_fill_exp.png");
	public static Texture2D BarRelig => _barRelig ??= Load("bars/bar_fill_relig.png");
	public static Texture2D BarXp => _barXp ??= Load("bars/bar_fill_xp.png");
	public static Texture2D BarReligion => _barReligion ??= Load("bars/bar_fill_religion.png");
	public static Texture2D ChatSendNormal => _chatSendNormal ??= Load("chat_input/btn_send_normal.png");
	public static Texture2D ChatSendPressed => _chatSendPressed ??= Load("chat_input/btn_send_pressed.png");
	public static Texture2D ChatSendDisabled => _chatSendDisabled ??= Load("chat_input/btn_send_disabled.png");
	public static Texture2D SmileIconNormal => _smileNormal ??= Load("chat_input/icon_smile_normal.png");
	public static Texture2D SmileIconDisabled => _smileDisabled ??= Load("chat_input/icon_smile_disabled.png");

	public static Texture2D CardNormal => _cardNormal ??= Load("frames/card_frame_normal.png");
	public static Texture2D CardHover => _cardHover ??= Load("frames/card_frame_hover.png");
	public static Texture2D CardTarget => _cardTarget ??= Load("frames/card_frame_target.png");
	public static Texture2D CardAlly => _cardAlly ??= Load("frames/card_frame_ally.png");
	public static Texture2D GoNormal => _goNormal ??= Load("buttons/btn_go_normal.png");
	public static Texture2D GoHover => _goHover ??= Load("buttons/btn_go_hover.png");
	public static Texture2D GoPressed => _goPressed ??= Load("buttons/btn_go_pressed.png");
	public static Texture2D GoDisabled => _goDisabled ??= Load("buttons/btn_go_disabled.png");
	public static Texture2D SendNormal => _sendNormal ??= Load("chat/btn_send_normal.png");
	public static Texture2D SendHover => _sendHover ??= Load("chat/btn_send_hover.png");
	public static Texture2D SendPressed => _sendPressed ??= Load("chat/btn_send_pressed.png");
	public static Texture2D SendDisabled => _sendDisabled ??= Load("chat/btn_send_disabled.png");
	public static Texture2D SendIcon => _sendIcon ??= Load("icons/icon_send.png");
	public static Texture2D ChatBody => _chatBody ??= Load("chat/chat_body.png");
	public static Texture2D ChatInput => _chatInput ??= Load("chat/chat_input_field.png");
	public static Texture2D ChatInputFocus => _chatInputFocus ??= Load("chat/chat_input_field_focus.png");
	public static Texture2D SlotNormal => _slotNormal ??= Load("slots/slot_normal.png");
	public static Texture2D SlotHover => _slotHover ??= Load("slots/slot_hover.png");
	public static Texture2D SlotPressed => _slotPressed ??= Load("slots/slot_pressed.png");
	public static Texture2D SlotDrop => _slotDrop ??= Load("slots/slot_drop_target.png");
	public static Texture2D SlotReplace => _slotReplace ??= Load("slots/slot_replace.png");
	public static Texture2D EffectSocket => _effectSocket ??= Load("effects/effect_socket.png");
	public static Texture2D EffectFrame => _effectFrame ??= Load("effects/effect_icon_frame.png");
	public static Texture2D EffectFrameCrimson => _effectFrameCrimson ??= Load("effects/effect_icon_frame_crimson.png");
	public static Texture2D EffectFrameHighlight => _effectFrameHighlight ??= Load("effects/effect_icon_frame_highlight.png");
	public static Texture2D IronNormal => _ironNormal ??= Load("buttons/btn_iron_n_normal.png");
	public static Texture2D IronHover => _ironHover ??= Load("buttons/btn_iron_n_hover.png");
	public static Texture2D IronPressed => _ironPressed ??= Load("buttons/btn_iron_n_pressed.png");
	public static Texture2D IronActive => _ironActive ??= Load("buttons/btn_iron_active.png");
	public static Texture2D IronDisabled => _ironDisabled ??= Load("buttons/btn_iron_n_disabled.png");
	public static Texture2D IconDual => _iconDual ??= Load("icons/icon_dual_panel.png");
	public static Texture2D IconSingle => _iconSingle ??= Load("icons/icon_single_panel.png");
	public static Texture2D IconPlus => _iconPlus ??= Load("icons/icon_plus.png");
	public static Texture2D IconChevronRight => _iconChevronRight ??= Load("icons/icon_chevron_right.png");
	public static Texture2D CardEmpty => _cardEmpty ??= Load("frames/card_empty.png");
	public static Texture2D StoneTile => _stone ??= Load("backgrounds/bg_stone_tile.png");
	public static Texture2D Vignette => _vignette ??= Load("backgrounds/vignette_overlay.png");
	/// <summary>
	/// Fonts bypass Root and Load and go through LoadFont with full resource paths.
	/// </summary>
	public static Font TitleFont => _titleFont ??=
		LoadFont("res://assets/fonts/alegreya/AlegreyaSC-Bold.ttf");
	public static Font TitleMediumFont => _titleMediumFont ??=
		LoadFont("res://assets/fonts/alegreya/AlegreyaSC-Medium.ttf");
	/// <summary>
	/// Built once by CreateNumberFont and then cached like the other assets.
	/// </summary>
	public static Font NumberFont => _numberFont ??= CreateNumberFont();

	/// Draws one V6 panel asset, preserving 24px corners and optionally filling the center.
	public static void DrawPanel(CanvasItem canvas, Texture2D texture, Vector2 size, bool tileCenter)
	{
		// The rectangle starts at the canvas origin, so the panel fills the item's local area from
		// (0, 0) to size.
		V6NinePatch.Draw(canvas, texture, new Rect2(Vector2.Zero, size), PanelMargin, PanelMargin, PanelMargin, PanelMargin, tileCenter);
	}

	/// Draws the restrained V6 chat body behind the scroll content.
	public static void DrawChatBody(CanvasItem canvas, Vector2 size)
	{
		// Uses literal 4-pixel margins on every side, the same value as ChatBodyMargin, and never
		// tiles the centre.
		V6NinePatch.Draw(canvas, ChatBody, new Rect2(Vector2.Zero, size), 4, 4, 4, 4, tileCenter: false);
	}

	/// Maps a stat bar fill texture (HP, MP, EXP, religion) to its V6 counterpart; other textures pass through.
	public static Texture2D MapBarFill(Texture2D? texture)
	{
		// Matching uses object identity, so only the exact instances held by StatBarTextures are
		// replaced; a separately loaded copy of the same image passes through unchanged.
		if (ReferenceEquals(texture, StatBarTextures.Hp))
			return BarHp;
		if (ReferenceEquals(texture, StatBarTextures.Mp))
			return BarMp;
		if (ReferenceEquals(texture, StatBarTextures.Exp))
			return BarExp;
		if (ReferenceEquals(texture, StatBarTextures.Relig))
			return BarRelig;
		// The null-forgiving operator only silences the compiler, so a null argument that matches
		// none of the checks is returned as null.
		return texture!;
	}

	private static Font CreateNumberFont()
	{
		// Wraps the base font in a FontVariation that turns on the OpenType lnum (lining figures)
		// feature, so digits share a uniform height.
		return new FontVariation
		{
			BaseFont = LoadFont("res://assets/fonts/alegreya/AlegreyaSans-Medium.ttf"),
			OpentypeFeatures = new Godot.Collections.Dictionary { { "lnum", 1 } }
		};
	}

	private static FontFile LoadFont(string path)
	{
		return GD.Load<FontFile>(path);
	}

	/// <summary>
	/// Joins Root and the relative path by plain string concatenation.
	/// </summary>
	private static Texture2D Load(string relative)
		=> GD.Load<Texture2D>(Root + relative);
}
