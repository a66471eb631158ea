/*
 * Draws a weight gauge made of a nine-patch frame, a nine-patch fill inside a clipping control,
 * and a centered text label, none of which take mouse input. SetWeight turns current and max into
 * a 0–1 ratio, tints the fill red above the heavy threshold, and shrinks the clip so only that
 * fraction of the fill shows. On resize, the ratio is read back from the clip's width relative to
 * the bar's width, so no ratio field is stored. Calls made before the node is ready are ignored.
 */
using Godot;
using BeldeVex.Autoload;

namespace BeldeVex.UI;

public partial class InventoryWeightBar : Control
{
  /// <summary>
  /// The fill turns red only when the ratio is strictly above this, so 91/100 is red but 90/100
  /// stays white.
  /// </summary>
  const float HeavyRatio = 0.90f;
  NinePatchRect _frame = null!;
  Control _fillClip = null!;
  NinePatchRect _fill = null!;
  Label _label = null!;

  public override void _Ready()
  {
    MouseFilter = MouseFilterEnum.Ignore;

    _frame = CreateBarPatch(V6Ui.BarFrame);
    AddChild(_frame);

    // ClipContents cuts the fill off at this control's width while the fill keeps the full bar
    // size, so the visible part is a slice of an unshrunk fill rather than a squeezed one.
    _fillClip = new Control { MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
    AddChild(_fillClip);

    _fill = CreateBarPatch(V6Ui.BarExp);
    _fillClip.AddChild(_fill);

    _label = new Label { MouseFilter = MouseFilterEnum.Ignore, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    _label.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    LoginDesign.StyleValueLabel(_label, LoginDesign.SansBold, 18, Colors.White);
    AddChild(_label);
  }

  public void SetWeight(uint current, uint max)
  {
    // The child nodes are created in _Ready, so before that the fields are still null.
    if (!IsNodeReady())
      return;
    _label.Text = GameLocale.TrFormat("INVENTORY_WEIGHT", current, max);

    // A max of 0 gives an empty bar instead of a division by zero; 45/60 gives 0.75, and 80/60 is
    // clamped to 1.
    float ratio = max == 0 ? 0f : Mathf.Clamp(current / (float)max, 0f, 1f);
    _fill.Modulate = ratio > HeavyRatio ? new Color(0.95f, 0.28f, 0.22f) : Colors.White;
    LayoutFill(ratio);
  }

  public override void _Notification(int what)
  {
    // A resize keeps the same filled fraction by recovering it from the current clip width.
    if (what == NotificationResized && IsNodeReady())
      LayoutFill(ReadRatio());
  }

  float ReadRatio()
  {
    // Returns 0 if the bar has no real width yet or the clip is empty, which avoids dividing by a
    // zero width.
    if (Size.X <= 1f || _fillClip.Size.X <= 0f)
      return 0f;
    return Mathf.Clamp(_fillClip.Size.X / Size.X, 0f, 1f);
  }

  void LayoutFill(float ratio)
  {
    _frame.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    _frame.OffsetLeft = 0f;
    _frame.OffsetTop = 0f;
    _frame.OffsetRight = 0f;
    _frame.OffsetBottom = 0f;

    // For a 300-wide bar at ratio 0.75 the clip becomes 225 wide, while the fill below stays 300
    // wide.
    float w = Mathf.Max(0f, Size.X * ratio);
    _fillClip.Position = Vector2.Zero;
    _fillClip.Size = new Vector2(w, Size.Y);
    _fill.Position = Vector2.Zero;
    _fill.Size = Size;
  }

  static NinePatchRect CreateBarPatch(Texture2D texture)
  {
    return new NinePatchRect
    {
      Texture = texture,
      PatchMarginLeft = 8,
      PatchMarginTop = 8,
      PatchMarginRight = 8,
      PatchMarginBottom = 8,
      AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch,
      AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
      MouseFilter = MouseFilterEnum.Ignore
    };
  }
}
