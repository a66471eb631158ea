/*
 * Shows the world's chat log filtered by the selected tab and sends what the player types. The
 * whole log is rebuilt whenever chat, relations, the selected tab or a clan or item tag changes.
 * Log links are handled in HandleMeta: item links open an item menu, tokens fill the input with a
 * command, and nick or line links open a line menu that highlights the line until the menu closes.
 * _Ready subscribes to world, cache and locale events, and _ExitTree must remove the same
 * handlers.
 */
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Scenes;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Desktop chat window (<c>panel.chat</c>): the world's chat log under the game screen's channel tabs, with its own
/// input line. Line, nick and item menus open through <see cref="GameScreen"/>.
/// </summary>
public partial class ChatWindowPanel : Control
{
    private const int LogFontSize = 14;
    private const float InputRowHeight = 48f;
    private const float Padding = 8f;
    private const int Separation = 6;

    private WorldState _world = null!;
    private ChatTabBar _tabs = null!;
    private RichTextLabel _log = null!;
    private ChatTextInput _input = null!;
    private ChatSendButton _sendButton = null!;
    /// <summary>
    /// The tab index is cast straight to ChatChannel, so tab i is channel value i;
    /// GameScreen.ChatTabKeys must list tabs in the enum's order.
    /// </summary>
    private ChatChannel _channel;
    /// <summary>
    /// Index into the full _world.Chat.Lines list, not into the filtered view; -1 means no line is
    /// highlighted.
    /// </summary>
    private int _selectedLine = -1;
    /// <summary>
    /// Position of the last mouse button event on the log, used to place the menu opened by the
    /// MetaClicked that follows; HandleMeta clears it.
    /// </summary>
    private Vector2? _pendingMenuCenter;
    /// <summary>
    /// Meta under the cursor, empty when none; only the right-click path reads it.
    /// </summary>
    private string _hoveredMeta = "";
    /// <summary>
    /// Set while a deferred refresh is waiting, so a burst of TagReady events in one frame redraws
    /// only once.
    /// </summary>
    private bool _refreshQueued;

    public override void _Ready()
    {
        _world = GameSession.Instance.World;
        SetAnchorsPreset(LayoutPreset.FullRect);
        ClipContents = true;
        BuildUi();
        _world.ChatChanged += RefreshLog;
        _world.Relations.Changed += RefreshLog;
        _world.Compose.Changed += RefreshPlaceholder;
        // The tag caches are static, so these handlers stay attached until _ExitTree removes them.
        ChatItemTagCache.TagReady += QueueRefresh;
        ChatClanTagCache.TagReady += OnClanTagReady;
        if (GameLocale.Instance != null)
            GameLocale.Instance.LocaleChanged += OnLocaleChanged;
        // The events fire only on later changes, so the first placeholder and log are written
        // here.
        RefreshPlaceholder();
        RefreshLog();
    }

    public override void _ExitTree()
    {
        // _world is still null if _Ready never ran.
        if (_world != null)
        {
            _world.ChatChanged -= RefreshLog;
            _world.Relations.Changed -= RefreshLog;
            _world.Compose.Changed -= RefreshPlaceholder;
        }
        ChatItemTagCache.TagReady -= QueueRefresh;
        ChatClanTagCache.TagReady -= OnClanTagReady;
        if (GameLocale.Instance != null)
            GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
    }

    private void BuildUi()
    {
        // Ignore lets mouse input pass to the tabs, log and input row instead of stopping at the
        // container.
        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.SetAnchorsPreset(LayoutPreset.FullRect);
        column.OffsetLeft = Padding;
        column.OffsetTop = Padding;
        column.OffsetRight = -Padding;
        column.OffsetBottom = -Padding;
        column.AddThemeConstantOverride("separation", Separation);
        AddChild(column);

        _tabs = new ChatTabBar { CustomMinimumSize = new Vector2(0f, ChatMetrics.TabBarHeight) };
        foreach (string key in GameScreen.ChatTabKeys)
            _tabs.AddTab(GameLocale.Tr(key));
        _channel = (ChatChannel)_tabs.CurrentTab;
        _tabs.TabChanged += OnTabChanged;
        column.AddChild(_tabs);

        // Turning off the built-in context menu and selection leaves the right-click free for
        // OnLogGuiInput.
        _log = new RichTextLabel
        {
            BbcodeEnabled = true,
            MetaUnderlined = false,
            ContextMenuEnabled = false,
            SelectionEnabled = false,
            ScrollActive = true,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        StyleBoxFlat logStyle = ChatUiColors.CreateBackgroundStyle();
        logStyle.ContentMarginLeft = Padding;
        logStyle.ContentMarginRight = Padding;
        logStyle.ContentMarginTop = Padding * 0.5f;
        logStyle.ContentMarginBottom = Padding * 0.5f;
        _log.AddThemeStyleboxOverride("normal", logStyle);
        _log.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        _log.AddThemeFontSizeOverride("normal_font_size", LogFontSize);
        _log.AddThemeFontSizeOverride("bold_font_size", LogFontSize);
        _log.AddThemeFontSizeOverride("italics_font_size", LogFontSize);
        // Menus open in two ways: MetaClicked for a click on a link, and GuiInput for a
        // right-click over the hovered link.
        _log.MetaClicked += OnLogMetaClicked;
        _log.MetaHoverStarted += OnLogMetaHoverStarted;
        _log.MetaHoverEnded += OnLogMetaHoverEnded;
        _log.GuiInput += OnLogGuiInput;
        column.AddChild(_log);

        var inputRow = new HBoxContainer { CustomMinimumSize = new Vector2(0f, InputRowHeight) };
        // Theme constants are integers, so the gap is rounded.
        inputRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(ChatMetrics.SendButtonGap));
        column.AddChild(inputRow);
        _input = new ChatTextInput { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        inputRow.AddChild(_input);
        _input.FieldHeight = InputRowHeight;
        _input.MessageSubmitted += Send;
        _input.TabShortcutPressed += _tabs.ActivateTab;
        _input.SendShortcutPressed += OnSendShortcut;
        _sendButton = new ChatSendButton { ButtonHeight = InputRowHeight, TooltipText = GameLocale.Tr("CHAT_SEND") };
        // The button and Enter both go through Send with the input's text.
        _sendButton.Pressed += () => Send(_input.Text);
        inputRow.AddChild(_sendButton);
    }

    private void OnTabChanged(long tabIndex)
    {
        _channel = (ChatChannel)tabIndex;
        // The highlighted line may not belong to the new channel, so the highlight is dropped.
        _selectedLine = -1;
        RefreshLog();
    }

    private void OnLocaleChanged()
    {
        // Tab i is retitled from key i, the same order BuildUi used to add them.
        for (int i = 0; i < GameScreen.ChatTabKeys.Length; i++)
            _tabs.SetTabTitle(i, GameLocale.Tr(GameScreen.ChatTabKeys[i]));
        _sendButton.TooltipText = GameLocale.Tr("CHAT_SEND");
        RefreshPlaceholder();
    }

    private void RefreshPlaceholder()
    {
        // A compose change can arrive before BuildUi has run or after the input is freed.
        if (!IsInstanceValid(_input))
            return;
        ChatComposeChannel channel = _world.Compose.Channel;
        _input.PlaceholderText = ChatComposeChannels.Placeholder(channel);
        _input.SetTypingColor(ChatChannelButton.TypingColor(channel));
    }

    private void OnClanTagReady(uint clanId) => QueueRefresh();

    /// <summary>Tag textures may turn ready while the log is being written; redraw once afterwards.</summary>
    private void QueueRefresh()
    {
        if (_refreshQueued)
            return;
        _refreshQueued = true;
        Callable.From(() =>
        {
            // The flag is cleared first, so a tag that turns ready during this refresh queues
            // another one.
            _refreshQueued = false;
            if (IsInstanceValid(this))
                RefreshLog();
        }).CallDeferred();
    }

    /// <summary>Writes the lines of the current tab's channel, as the game screen's log does.</summary>
    private void RefreshLog()
    {
        if (!IsInstanceValid(_log))
            return;
        // i stays the index in the full list; the formatter receives it, and HandleMeta checks
        // line indexes against this same list.
        IReadOnlyList<ChatLine> lines = _world.Chat.Lines;
        string playerName = _world.Player.Name;
        // Each call clears and rewrites every matching line, so the cost grows with the length of
        // the chat list.
        _log.Clear();
        for (int i = 0; i < lines.Count; i++)
        {
            ChatLine line = lines[i];
            if (!ChatChannelFilter.Matches(line.Kind, _channel))
                continue;
            // A line with neither text nor a source nick would print as an empty row.
            if (string.IsNullOrEmpty(line.Text) && string.IsNullOrEmpty(line.SourceNick))
                continue;
            ChatRichTextFormatter.AppendFormattedLine(_log, line, playerName, i, i == _selectedLine,
                showPmDirectionPrefix: true, _world.Clans);
            _log.AppendText("\n");
        }
    }

    private void OnLogMetaHoverStarted(Variant meta) => _hoveredMeta = meta.AsString();

    private void OnLogMetaHoverEnded(Variant meta)
    {
        // The end event of an older link can arrive after the next link's start event; clearing
        // only on a match keeps the newer one.
        if (meta.AsString() == _hoveredMeta)
            _hoveredMeta = "";
    }

    private void OnLogGuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton mouseButton)
            return;
        // This is recorded for any button, press or release, before the filter below, so a
        // left-click's MetaClicked finds it.
        _pendingMenuCenter = mouseButton.GlobalPosition;
        if (!mouseButton.Pressed || mouseButton.ButtonIndex != MouseButton.Right || _hoveredMeta.Length == 0)
            return;
        HandleMeta(_hoveredMeta, mouseButton.GlobalPosition);
        // Accepting the event keeps the right-click from going on to other handlers.
        _log.AcceptEvent();
    }

    private void OnLogMetaClicked(Variant meta) =>
        HandleMeta(meta.AsString(), _pendingMenuCenter ?? _log.GetGlobalMousePosition());

    private void HandleMeta(string meta, Vector2 menuCenter)
    {
        // Cleared so a later click cannot reuse this position.
        _pendingMenuCenter = null;
        GameScreen? screen = GameScreen.Instance;
        // Checked in order: item link, command token, nick link, plain line link; the first parse
        // that succeeds decides.
        if (ChatItemTagCache.TryParseMetaUrl(meta, out uint itemId, out int modif, out uint durability))
        {
            screen?.OpenChatWindowItemMenu(this, itemId, modif, durability, menuCenter);
            return;
        }
        if (GameScreen.TryParseChatTokenMeta(meta, out _, out string payload))
        {
            GameScreen.ActivateChatToken(payload, WriteCommand);
            return;
        }

        if (!GameScreen.TryParseChatNickMeta(meta, out int lineIndex, out string? nick)
            && !GameScreen.TryParseChatLineMeta(meta, out lineIndex))
            return;
        // The line may have been removed since the log was written, so the index is checked
        // against the current list.
        if (screen == null || lineIndex < 0 || lineIndex >= _world.Chat.Lines.Count)
            return;
        // Opening closes the previous menu, whose callback clears the previous highlight.
        screen.OpenChatWindowLineMenu(this, lineIndex, nick, menuCenter, WriteToNick, ClearSelectedLine);
        // Set after the menu opens: the previous menu's ClearSelectedLine callback runs during
        // that call and would reset a value set earlier.
        _selectedLine = lineIndex;
        RefreshLog();
    }

    private void ClearSelectedLine()
    {
        // The menu callback can run after the panel is freed, or when nothing is highlighted.
        if (_selectedLine < 0 || !IsInstanceValid(this))
            return;
        _selectedLine = -1;
        RefreshLog();
    }

    private void WriteToNick(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick))
            return;
        // The recipient prefix is applied to the current text, so what the player has already
        // typed is passed along with it.
        _input.Text = ChatNickParser.ApplyRecipientPrefix(_input.Text, nick);
        _input.FocusForTyping();
    }

    private void WriteCommand(string command)
    {
        // A token command replaces the whole input.
        _input.Text = command;
        _input.FocusForTyping();
    }

    private void Send(string text)
    {
        string message = text.Trim();
        // On empty input or a failed send, the input is left as it is, so the player can edit it
        // or try again.
        if (message.Length == 0 || !GameSession.Instance.SendCompose(message, out _))
            return;
        AfterSent(message);
    }

    private void OnSendShortcut(ChatSendRoute route)
    {
        // A shortcut sends the input through the chosen route instead of the compose channel that
        // Send uses.
        string message = _input.Text.Trim();
        if (message.Length == 0 || !GameSession.Instance.SendChat(route, message, out _))
            return;
        AfterSent(message);
    }

    private void AfterSent(string message)
    {
        // A message that began with a recipient prefix leaves that prefix in the input, so the
        // next message goes to the same recipient.
        if (ChatNickParser.TryGetLeadingRecipientPrefix(message, out string? pmPrefix))
            _input.Text = pmPrefix;
        else
            _input.Clear();
        _input.FocusForTyping();
    }
}
