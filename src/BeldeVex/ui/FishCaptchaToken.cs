/*
 * A clickable picture holding an integer mark: a left mouse press or a touch press while it is
 * visible takes it once, hides it, stops it catching input and raises Chosen, until ResetForRound
 * clears it.
 */
using System;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// One animal picture. A click or tap takes the token once and reports it
/// via <see cref="Chosen"/>.
/// </summary>
public partial class FishCaptchaToken : TextureRect
{
    public int Mark { get; }

    public bool Taken { get; private set; }

    public event Action<FishCaptchaToken> Chosen;

    public FishCaptchaToken(Texture2D texture, int mark, Vector2 size)
    {
        Mark = mark;
        Texture = texture;
        CustomMinimumSize = size;
        Size = size;
        StretchMode = StretchModeEnum.Keep;
        ExpandMode = ExpandModeEnum.IgnoreSize;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        GuiInput += OnGuiInput;
    }

    public void ResetForRound()
    {
        Taken = false;
        // Reset leaves the token hidden, so the caller must set Visible to true before it can be
        // taken again.
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
    }

    private void OnGuiInput(InputEvent @event)
    {
        if (Taken || !Visible)
        {
            return;
        }

        bool clicked =
            @event is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Left ||
            @event is InputEventScreenTouch touch && touch.Pressed;
        if (!clicked)
        {
            return;
        }

        // The token is marked taken and hidden before Chosen runs, so handlers already see it
        // taken.
        Taken = true;
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        Chosen?.Invoke(this);
        AcceptEvent();
    }
}
