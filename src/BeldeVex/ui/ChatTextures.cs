/*
 * Loads the chat textures on first access with `GD.Load` and keeps each one in its own static
 * field through `??=`, so later reads return the cached object. The atlas properties read the
 * matching source property first, which loads that PNG if needed. They then wrap it in an
 * `AtlasTexture` whose region comes from `ChatMetrics`, so the drawn frame leaves out the
 * transparent margins of the design image. The smile atlases are the only place where the smile
 * source textures are cropped; the tab and arrow atlases work the same way with their own regions.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Текстуры чата из <c>assets/ui/chat/</c>.</summary>
public static class ChatTextures
{
	/// <summary>
	/// Every path except the right panel background is this prefix joined to a file name.
	/// </summary>
	private const string BasePath = "res://assets/ui/chat/";

	/// <summary>
	/// Each field stays null until its property is first read, and the first read does the disk
	/// load.
	/// </summary>
	private static Texture2D? _textInput;
	private static Texture2D? _sendNormal;
	private static Texture2D? _sendHover;
	private static Texture2D? _sendPush;
	private static Texture2D? _topBorder;
	private static Texture2D? _rightPanelBackground;
	private static Texture2D? _tabNormal;
	private static Texture2D? _tabHover;
	private static Texture2D? _tabArrow;
	private static Texture2D? _toolbarMaximize;
	private static Texture2D? _toolbarMinimize;
	private static Texture2D? _toolbarPlayerList;
	private static Texture2D? _smileNormal;
	private static Texture2D? _smileHover;
	private static Texture2D? _smilePush;
	private static Texture2D? _toolbarSort;
	/// <summary>
	/// Atlas wrappers are cached apart from their sources, so a plain texture and its atlas share
	/// one loaded image.
	/// </summary>
	private static AtlasTexture? _smileNormalAtlas;
	private static AtlasTexture? _smileHoverAtlas;
	private static AtlasTexture? _smilePushAtlas;
	private static AtlasTexture? _tabNormalAtlas;
	private static AtlasTexture? _tabHoverAtlas;
	private static AtlasTexture? _tabArrowAtlas;

	/// <summary>Полная область ввода 941×76 — фон под кнопкой отправки.</summary>
	public static Texture2D TextInput =>
		_textInput ??= GD.Load<Texture2D>(BasePath + "chat_text_input.png");

	public static Texture2D SendNormal =>
		_sendNormal ??= GD.Load<Texture2D>(BasePath + "chat_send_btn.png");

	public static Texture2D SendHover =>
		_sendHover ??= GD.Load<Texture2D>(BasePath + "chat_send_btn-HOVER.png");

	public static Texture2D SendPush =>
		_sendPush ??= GD.Load<Texture2D>(BasePath + "chat_send_btn-PUSH.png");

	public static Texture2D SmileNormal =>
		_smileNormal ??= GD.Load<Texture2D>(BasePath + "chat_smile_btn.png");

	public static Texture2D SmileHover =>
		_smileHover ??= GD.Load<Texture2D>(BasePath + "chat_smile_btn-HOVER.png");

	public static Texture2D SmilePush =>
		_smilePush ??= GD.Load<Texture2D>(BasePath + "chat_smile_btn-PUSH.png");

	public static Texture2D TopBorder =>
		_topBorder ??= GD.Load<Texture2D>(BasePath + "chat_top_border.png");

	/// <summary>Фон правой панели (серый блок).</summary>
	public static Texture2D RightPanelBackground =>
		_rightPanelBackground ??= GD.Load<Texture2D>("res://assets/ui/right_block_panel_texture.jpg");

	public static Texture2D TabNormal =>
		_tabNormal ??= GD.Load<Texture2D>(BasePath + "chat_tabs_btn.png");

	public static Texture2D TabHover =>
		_tabHover ??= GD.Load<Texture2D>(BasePath + "chat_tabs_btn-HOVER.png");

	public static Texture2D TabActiveArrow =>
		_tabArrow ??= GD.Load<Texture2D>(BasePath + "chat_active_tab_arrow.png");

	public static Texture2D ToolbarMaximize =>
		_toolbarMaximize ??= GD.Load<Texture2D>(BasePath + "maximize.png");

	public static Texture2D ToolbarMinimize =>
		_toolbarMinimize ??= GD.Load<Texture2D>(BasePath + "minimize.png");

	public static Texture2D ToolbarPlayerList =>
		_toolbarPlayerList ??= GD.Load<Texture2D>(BasePath + "player_list_icon.png");

	public static Texture2D ToolbarSort =>
		_toolbarSort ??= GD.Load<Texture2D>(BasePath + "sort_icon.png");

	public static AtlasTexture SmileNormalAtlas =>
		_smileNormalAtlas ??= CreateSmileAtlas(SmileNormal);

	public static AtlasTexture SmileHoverAtlas =>
		_smileHoverAtlas ??= CreateSmileAtlas(SmileHover);

	public static AtlasTexture SmilePushAtlas =>
		_smilePushAtlas ??= CreateSmileAtlas(SmilePush);

	public static AtlasTexture TabNormalAtlas =>
		_tabNormalAtlas ??= CreateTabAtlas(TabNormal);

	public static AtlasTexture TabHoverAtlas =>
		_tabHoverAtlas ??= CreateTabAtlas(TabHover);

	public static AtlasTexture TabActiveArrowAtlas =>
		_tabArrowAtlas ??= CreateArrowAtlas();

	/// <summary>
	/// The region is (0, 6, 56, 65): it starts 6 px down, skipping the top margin of the atlas, and
	/// keeps the full 56×65 frame.
	/// </summary>
	private static AtlasTexture CreateSmileAtlas(Texture2D source) =>
		new()
		{
			Atlas = source,
			Region = ChatMetrics.SmileButtonAtlasRegion,
		};

	/// <summary>
	/// The region (7, 7, 220, 80) ends at 227×87, so each side of the 234×94 design drops exactly
	/// its 7 px margin.
	/// </summary>
	private static AtlasTexture CreateTabAtlas(Texture2D source) =>
		new()
		{
			Atlas = source,
			Region = ChatMetrics.TabTextureOpaqueRegion,
		};

	/// <summary>
	/// Reading `TabActiveArrow` loads the arrow PNG first. The region (1, 1, 209, 27) ends at
	/// 210×28 of the 211×28 design, matching margins of 1, 1, 1 and 0.
	/// </summary>
	private static AtlasTexture CreateArrowAtlas() =>
		new()
		{
			Atlas = TabActiveArrow,
			Region = ChatMetrics.TabArrowOpaqueRegion,
		};
}
