/*
 * Wraps a shared dropdown scene as an upward-opening radio menu for choosing the chat send
 * channel. Apply sets the channel and height, and RefreshCaption scales the caption and minimum
 * size from that height. The entries are rebuilt each time the menu opens, from the session's
 * world, listing only the channels available to the player. A pick is only reported through
 * ChannelSelected, so the caption changes when the owner calls Apply again.
 */
using System;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;

namespace BeldeVex.UI;

// Selector del canal de envio del chat: menu hacia arriba con el nombre de
// cada canal disponible; el color de escritura sigue el canal vigente
// (Privado verde, Comercio azul, Grupo dorado, Clan naranja, Alianza dorado,
// Staff morado).
public partial class ChatChannelButton : Control
{
    /// <summary>
    /// Loaded on the first _Ready and shared by all buttons, though each button instantiates its
    /// own dropdown.
    /// </summary>
    static PackedScene _dropdownScene;

    DesignDropdown _dropdown;
    float _buttonHeight = 48f;
    ChatComposeChannel _channel;

    // Se lanza antes de llenar las entradas.
    public event Action MenuOpening;
    public event Action<ChatComposeChannel> ChannelSelected;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        _dropdownScene ??= GD.Load<PackedScene>("res://scenes/design_dropdown.tscn");
        _dropdown = _dropdownScene.Instantiate<DesignDropdown>();
        _dropdown.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _dropdown.OpenUpward = true;
        _dropdown.ContentOffset = new Vector2(0f, -4f);
        _dropdown.MarkerKind = DesignDropdown.Marker.Radio;
        _dropdown.ItemSelected += OnItemSelected;
        // Entries are filled when the menu opens, so the list reflects channel availability at
        // that moment.
        _dropdown.Opening += PrepareEntries;
        AddChild(_dropdown, false, Node.InternalMode.Disabled);
        RefreshCaption();
    }

    public void Apply(ChatComposeChannel channel, Godot.Font font, int fontSize, float height)
    {
        _channel = channel;
        _buttonHeight = Mathf.Max(1f, height);
        // Before the node is ready the dropdown does not exist yet, and _Ready calls
        // RefreshCaption itself, so the stored values are applied then.
        if (IsNodeReady())
        {
            RefreshCaption();
        }
    }

    public void SetPopupWidth(float width)
    {
        if (GodotObject.IsInstanceValid(_dropdown))
        {
            _dropdown.PopupWidth = width;
        }
    }

    // El nombre del control cambia de color mientras el personaje escribe en
    // ese canal.
    public static Color TypingColor(ChatComposeChannel channel) => channel switch
    {
        ChatComposeChannel.Private => new Color(0.45f, 0.86f, 0.42f),
        ChatComposeChannel.Trade => new Color(0.45f, 0.66f, 1f),
        ChatComposeChannel.Group => new Color(0.95f, 0.78f, 0.35f),
        ChatComposeChannel.Clan => new Color(1f, 0.62f, 0.28f),
        ChatComposeChannel.Alliance => new Color(1f, 0.80f, 0.38f),
        ChatComposeChannel.Staff => new Color(0.78f, 0.62f, 1f),
        _ => new Color(0.93f, 0.9f, 0.82f),
    };

    void RefreshCaption()
    {
        if (!GodotObject.IsInstanceValid(_dropdown))
        {
            return;
        }

        // Sizes are relative to a 48-pixel button: a height of 36 gives scale 0.75, a caption of
        // 11 (15 × 0.75 = 11.25, rounded) and a minimum width of 102.
        float scale = _buttonHeight / 48f;
        _dropdown.Caption = ChatComposeChannels.Caption(_channel);
        _dropdown.CaptionFontSize = Mathf.Max(1, Mathf.RoundToInt(15f * scale));
        CustomMinimumSize = new Vector2(136f * scale, _buttonHeight);
        TooltipText = GameLocale.Tr("CHAT_COMPOSE_TOOLTIP");
    }

    void PrepareEntries()
    {
        MenuOpening?.Invoke();
        // MenuOpening has already fired. Without a session, the dropdown keeps whatever entries it
        // had before.
        GameSession serverless = GameSession.Instance;
        if (serverless is null)
        {
            return;
        }

        WorldState world = serverless.World;
        // Clamping first makes the Selected mark below fall on a channel the player is allowed to
        // use.
        world.Compose.Clamp(world.Player, world.Clans);
        var entries = new System.Collections.Generic.List<DesignDropdown.Entry>();
        foreach (ChatComposeChannel mode in ChatComposeChannels.MenuOrder)
        {
            if (!ChatComposeChannels.IsAvailable(mode, world.Player, world.Clans))
            {
                continue;
            }

            entries.Add(new DesignDropdown.Entry
            {
                Id = (int)mode,
                Text = ChatComposeChannels.Caption(mode),
                Selected = mode == world.Compose.Channel,
            });
        }

        _dropdown.SetEntries(entries);
    }

    void OnItemSelected(int id)
    {
        ChatComposeChannel mode = (ChatComposeChannel)id;
        // Entry ids are channels cast to int. Ids outside 0 to 6 are dropped without raising
        // ChannelSelected.
        if ((int)mode < 0 || (int)mode > 6)
        {
            return;
        }

        ChannelSelected?.Invoke(mode);
    }
}
