using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Рисует панель в правом блоке под вкладки.
///
/// Fill и Texture — прямые дети RightBlockPanelBackground.tscn; в коде они
/// только ищутся по имени и скрываются, саму панель рисует <see cref="_Draw"/>.
/// </summary>
public partial class RightBlockPanelBackground : Control
{
    private ColorRect _fill = null!;
    private TextureRect _texture = null!;

    private Viewport? _viewport;
    private UiResizeCoalescer? _resizeCoalescer;

    public override void _Ready()
    {
        _fill = GetNode<ColorRect>("Fill");
        _texture = GetNode<TextureRect>("Texture");

        MouseFilter = MouseFilterEnum.Ignore;
        _fill.MouseFilter = MouseFilterEnum.Ignore;
        _texture.MouseFilter = MouseFilterEnum.Ignore;
        // Слои сцены не показываем — панель рисуется в _Draw.
        _fill.Visible = false;
        _texture.Visible = false;

        TextureFilter = CanvasItem.TextureFilterEnum.Linear;

        _resizeCoalescer = new UiResizeCoalescer(this, ApplyLayout);

        _viewport = GetViewport();
        if (_viewport is not null)
        {
            _viewport.SizeChanged += OnLayoutChanged;
        }

        Resized += OnLayoutChanged;
        // Первый layout — после того как контейнер и seam-блоки уже посчитали размеры.
        CallDeferred(MethodName.ApplyLayout);
    }

    public override void _ExitTree()
    {
        if (_viewport is not null)
        {
            _viewport.SizeChanged -= OnLayoutChanged;
        }
    }

    private void OnLayoutChanged()
    {
        _resizeCoalescer?.Request();
    }

    private void ApplyLayout()
    {
        QueueRedraw();
    }

    public override void _Draw()
    {
        V6Ui.DrawPanel(this, V6Ui.PanelDark, Size, true);
    }
}
