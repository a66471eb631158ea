using Godot;

namespace BeldeVex.UI;

/// <summary>Размеры чата из PNG (дизайн <c>assets/ui/chat/</c>).</summary>
public static class ChatMetrics
{
	/// <summary>Оригинал <c>chat_text_input.png</c> — область ввода ~941×76.</summary>
	public const float TextInputDesignWidth = 941f;
	public const float TextInputDesignHeight = 76f;

	public const float SendButtonDesignWidth = 117f;
	public const float SendButtonDesignHeight = 76f;

	public const float SmileButtonDesignWidth = 56f;
	public const float SmileButtonDesignHeight = 65f;

	/// <summary>В <c>chat_smile_btn.png</c> атлас: высота 65, кадр начинается с 6 px.</summary>
	public const float SmileButtonTextureMarginTop = 6f;

	/// <summary>Мин. высота поля.</summary>
	public const float TextInputDefaultHeight = 38f;

	public const float TextInputHorizontalPadding = 10f;

	/// <summary>Зазор между полем и кнопкой отправки.</summary>
	public const float SendButtonGap = 4f;

	/// <summary>Небольшой отступ текста от правого края списка.</summary>
	public const float ChatRowRightInset = 4f;

	/// <summary>Подъём низа кнопок и поля ввода (сдвиг вверх от нижней границы).</summary>
	public const float ComposeButtonLift = 4f;

	public const float SmilePanelWidth = 300f;
	public const float SmilePanelHeight = 250f;

	/// <summary>Масштаб кнопки смайлов. Панель масштабируется вместе с ним (см. <see cref="SmileDrawScale"/>).</summary>
	public const float SmileDisplayScale = 1.5f;

	/// <summary>Отступ смайлов в панели — от границ, не от кнопки.</summary>
	public const float SmileCellPadding = 4f;

	public const float SmileCellGap = 6f;

	public static float SmileDrawScale =>
		SmileDisplayScale * (PortraitUi.IsPortrait ? PortraitUi.ContentScale : 1f);

	/// <summary>Ширина основной вкладки на дизайне PNG.</summary>
	public const float TabDesignWidth = 234f;

	/// <summary>Основная вкладка <c>chat_tabs_btn.png</c> — фактический кадр без прозрачных полей (AtlasTexture).</summary>
	public static Rect2 TabTextureOpaqueRegion => new(7f, 7f, 220f, 80f);

	public const float TabDesignHeight = 94f;
	public const float TopBorderDesignHeight = 16f;

	/// <summary>
	/// Фактический кадр <c>chat_active_tab_arrow.png</c> без прозрачных полей (AtlasTexture).
	/// </summary>
	public static Rect2 TabArrowOpaqueRegion => new(1f, 1f, 209f, 27f);

	public const float TabActiveArrowDesignWidth = 211f;
	public const float TabActiveArrowDesignHeight = 28f;

	/// <summary>
	/// Поля PNG стрелки (<c>2pxStretch:1,1,1,0</c>).
	/// </summary>
	public const float TabArrowTextureMarginLeft = 1f;
	public const float TabArrowTextureMarginTop = 1f;
	public const float TabArrowTextureMarginRight = 1f;
	public const float TabArrowTextureMarginBottom = 0f;

	public static float ComputeTabArrowOverlapIntoTab(float arrowDisplayHeight) =>
		arrowDisplayHeight * TabArrowOverlapIntoTabRatio;

	/// <summary>Доля высоты стрелки, перекрывающая вкладку.</summary>
	public const float TabArrowOverlapIntoTabRatio = 0.62f;

	/// <summary>Высота полосы вкладок вместе с бордюром.</summary>
	public static float TabBarHeight => TabDisplayHeight + TabBorderDisplayHeight;

	public static float TabBorderDisplayHeight => 6.862979f;

	public const float TabDisplayHeight = 56f;
	public const float TabHorizontalPadding = 16f;
	public const float TabGap = 0f;

	/// <summary>Поля <c>chat_tabs_btn.png</c> (<c>2pxStretch:7,7,7,7</c>) — скошенные края не растягиваются.</summary>
	public const float TabTextureMarginLeft = 7f;
	public const float TabTextureMarginTop = 7f;
	public const float TabTextureMarginRight = 7f;
	public const float TabTextureMarginBottom = 7f;

	/// <summary>Серая линия между активной вкладкой и серой панелью.</summary>
	public const float TabBorderSeamOverlap = 4f;

	/// <summary>Скос на дизайне PNG.</summary>
	public const float TabSideBevelDesign = 11f;

	/// <summary>Доля высоты <c>chat_top_border.png</c> — без длинного чёрного зазора до панели.</summary>
	public const float TabBorderHeightScale = 0.72f;

	/// <summary>
	/// Длина серой линии между вкладкой и панелью.
	/// </summary>
	public static float ComputeTabSeamOverlap(float tabWidth) => 22f * (tabWidth / TabDesignWidth);

	/// <summary>Без вертикального растяжения бокового сегмента.</summary>
	public const float TabVerticalBleedTop = 3f;

	public const float TabVerticalBleedBottom = 4f;

	public const float ToolbarIconDesignSize = 45f;

	/// <summary>Масштаб кнопок иконок панели вкладок.</summary>
	public const float ToolbarButtonHeightScale = 0.64f;

	/// <summary>Отображаемый размер иконки панели вкладок.</summary>
	public static float ToolbarIconDisplaySize => 35.84f;

	/// <summary>Высота поля поиска в списке игроков.</summary>
	public static float PlayerListSearchFieldHeight => 31.80851f;

	/// <summary>Ширина кнопки отправки по её высоте.</summary>
	public static float ComputeSendButtonWidth(float buttonHeight) =>
		buttonHeight * 1.0243902f;

	/// <summary>Кнопка смайлов — текстура в естественной пропорции 56:65.</summary>
	public static float ComputeSmileButtonWidth(float buttonHeight) =>
		buttonHeight * (SmileButtonDesignWidth / SmileButtonDesignHeight);

	/// <summary>Видимая область кадра в <c>chat_smile_btn.png</c> (как у вкладок: <c>AtlasTexture</c>).</summary>
	public static Rect2 SmileButtonAtlasRegion => new(0f,
		SmileButtonTextureMarginTop,
		SmileButtonDesignWidth,
		SmileButtonDesignHeight);
}
