#nullable enable

using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Кнопка входа в здание локации под миникартой. Видна, пока вход доступен
/// и её не закрывает панель поверх (вещи на земле).
/// </summary>
public partial class LocationEnterButton : SmallTextButton
{
	private const float FontToHeight = 0.4f;

	private bool _available;
	private bool _blockedByOverlay;

	public override void _EnterTree()
	{
		if (GameLocale.Instance != null)
			GameLocale.Instance.LocaleChanged += OnLocaleChanged;
	}

	public override void _Ready()
	{
		base._Ready();
		Text = GameLocale.Tr("LOCATION_ENTER");
		RefreshVisibility();
	}

	public override void _ExitTree()
	{
		if (GameLocale.Instance != null)
			GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
	}

	public void SetAvailable(bool available)
	{
		_available = available;
		RefreshVisibility();
	}

	public void SetBlockedByOverlay(bool blocked)
	{
		_blockedByOverlay = blocked;
		RefreshVisibility();
	}

	/// <summary>Высота кнопки, заданная раскладкой экрана; шрифт — по ней.</summary>
	public void ApplyLayout(float height)
	{
		if (height <= 0f)
			return;
		ButtonHeight = height;
		FontSize = Mathf.RoundToInt(height * FontToHeight);
	}

	private void OnLocaleChanged()
	{
		Text = GameLocale.Tr("LOCATION_ENTER");
	}

	private void RefreshVisibility()
	{
		Visible = _available && !_blockedByOverlay;
	}
}
