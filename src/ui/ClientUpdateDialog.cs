/*
 * Shows a modal offer to update the client and, if accepted, downloads, verifies and unpacks the
 * update, then quits once the helper has started. Show parses the change list, attaches the dialog
 * to the host, builds the controls in Initialize and pops the window up a frame later, using the
 * large size only when the list has items. The offer, downloading and failed states reuse one
 * shared set of controls: each toggles their visibility and rebuilds the button row. The _settled
 * flag ends the dialog, and once EnterGame or a successful helper launch sets it, every callback
 * and state change returns early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BeldeVex.Autoload;
using BeldeVex.Update;
using Godot;

namespace BeldeVex.UI
{
    /// <summary>
    /// Модальное окно предложения обновления. По умолчанию — компактная плашка;
    /// при наличии списка изменений сразу раскрывает большое окно со списком.
    /// </summary>
    public partial class ClientUpdateDialog : Window
    {
        /// <summary>Компактная плашка без списка изменений.</summary>
        private const int DialogWidth = 520;
        private const int DialogHeight = 300;

        /// <summary>Расширенное окно со списком изменений.</summary>
        private const int ChangeListWidth = 720;
        private const int ChangeListHeight = 620;
        private const int ContentPadding = 16;
        private const int SectionGap = 14;
        private const int ButtonRowGap = 12;
        private const float ActionButtonHeight = 48f;
        private const int ActionButtonFontSize = 15;
        private const int MessageFontSize = 16;
        private const int ChangeListFontSize = 15;

        private static readonly Color MessageColor = new(0.93f, 0.9f, 0.82f, 1f);

        private ClientUpdatePackage _package;
        private System.Action _enterGame;
        private string _locale = "";
        /// <summary>
        /// Owned by the current download attempt. StartDownload cancels and disposes the previous
        /// one before a retry, and EnterGame cancels it so an in-flight download stops.
        /// </summary>
        private CancellationTokenSource _downloadCts;
        /// <summary>
        /// Set by EnterGame or right before quitting after the helper starts. Every handler checks
        /// it, so nothing touches the UI after control has gone back to the game or the game is
        /// closing.
        /// </summary>
        private bool _settled;
        private ClientUpdateChangeList _changeList;
        /// <summary>
        /// True while the window is sized for the change list. ShowCompactWindow clears it, so the
        /// shrink to the compact size happens only once.
        /// </summary>
        private bool _changeListLayout;

        private PopupFrameShell _frameShell;
        private Label _messageLabel;
        private RichTextLabel _changeListView;
        private LoginProgressBar _progressBar;
        private Control _spacer;
        private HBoxContainer _buttonRow;

        public static void Show(
            Node host,
            ClientUpdatePackage package,
            string locale,
            string changeListText,
            System.Action enterGame)
        {
            // A result that is null or has no items leads to the compact window. A list that is
            // not null is still shown in ShowOffer even without items.
            ClientUpdateChangeList changeList = ClientUpdateChangeList.TryParse(changeListText);
            var dialog = new ClientUpdateDialog();
            // The dialog joins the host before Initialize builds its children.
            host.AddChild(dialog);
            dialog.Initialize(package, locale, changeList, enterGame);

            // This is the same condition Initialize uses, so the popup size matches the layout
            // chosen there.
            bool hasChangeList = changeList?.Items is { Count: > 0 };
            int width = hasChangeList ? ChangeListWidth : DialogWidth;
            int height = hasChangeList ? ChangeListHeight : DialogHeight;
            // The popup is deferred so the newly built content exists first. The validity check
            // covers a dialog that EnterGame has already freed before this runs.
            Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(dialog))
                    return;
                FramedPopupWindow.PopupCenteredClamped(dialog, width, height);
            }).CallDeferred();
        }

        public override void _UnhandledKeyInput(InputEvent @event)
        {
            // Escape in any state acts like the Later or Cancel button. It leaves for the game and
            // marks the key as handled so nothing else reacts to it.
            if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape })
            {
                EnterGame();
                GetViewport().SetInputAsHandled();
            }
        }

        private void Initialize(
            ClientUpdatePackage package,
            string locale,
            ClientUpdateChangeList changeList,
            System.Action enterGame)
        {
            _package = package;
            _locale = locale;
            _changeList = changeList;
            _changeListLayout = changeList?.Items is { Count: > 0 };
            _enterGame = enterGame;

            Unresizable = true;
            FramedPopupWindow.ApplyModal(this, true);
            int width = _changeListLayout ? ChangeListWidth : DialogWidth;
            int height = _changeListLayout ? ChangeListHeight : DialogHeight;
            // MinSize and Size start at the chosen layout, so content is laid out for that size
            // before the deferred popup.
            MinSize = new Vector2I(width, height);
            Size = MinSize;

            _frameShell = FramedPopupWindow.Mount(this, GameLocale.Tr("UPDATE_TITLE"));
            // The window's own close request and the frame's close button both lead to EnterGame,
            // so closing by either route skips the update.
            CloseRequested += EnterGame;
            _frameShell.CloseRequested += EnterGame;

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", ContentPadding);
            margin.AddThemeConstantOverride("margin_top", ContentPadding);
            margin.AddThemeConstantOverride("margin_right", ContentPadding);
            margin.AddThemeConstantOverride("margin_bottom", ContentPadding);
            _frameShell.SetContent(margin);

            var root = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill
            };
            root.AddThemeConstantOverride("separation", SectionGap);
            margin.AddChild(root);

            _messageLabel = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill
            };
            _messageLabel.AddThemeFontSizeOverride("font_size", PortraitUi.Font(MessageFontSize));
            _messageLabel.AddThemeColorOverride("font_color", MessageColor);
            root.AddChild(_messageLabel);

            // Created hidden, with ShowOffer deciding visibility, scrolling and sizing. Selection,
            // context menu, shortcuts and focus are turned off so the list only displays text.
            _changeListView = new RichTextLabel
            {
                Visible = false,
                BbcodeEnabled = true,
                ScrollActive = true,
                FitContent = false,
                SelectionEnabled = false,
                ContextMenuEnabled = false,
                ShortcutKeysEnabled = false,
                FocusMode = Control.FocusModeEnum.None,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill
            };
            _changeListView.AddThemeFontSizeOverride("normal_font_size", PortraitUi.Font(ChangeListFontSize));
            _changeListView.AddThemeFontSizeOverride("bold_font_size", PortraitUi.Font(ChangeListFontSize));
            _changeListView.AddThemeColorOverride("default_color", MessageColor);
            _changeListView.AddThemeConstantOverride("line_separation", 4);
            // One empty style box serves both the normal and focus states, which removes the
            // background and the focus frame.
            var emptyBox = new StyleBoxEmpty();
            _changeListView.AddThemeStyleboxOverride("normal", emptyBox);
            _changeListView.AddThemeStyleboxOverride("focus", emptyBox);
            root.AddChild(_changeListView);

            _progressBar = new LoginProgressBar
            {
                Visible = false,
                MaxValue = 1.0,
                Value = 0.0,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0f, 52f)
            };
            root.AddChild(_progressBar);

            // Shown only while downloading. It expands to push the button row down once the
            // message and list are hidden.
            _spacer = new Control
            {
                Visible = false,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill
            };
            root.AddChild(_spacer);

            _buttonRow = new HBoxContainer
            {
                Alignment = BoxContainer.AlignmentMode.Center,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            _buttonRow.AddThemeConstantOverride("separation", ButtonRowGap);
            root.AddChild(_buttonRow);

            ShowOffer();
            // The frame layout refresh is deferred so it runs after the containers have sized
            // their new children.
            Callable.From(_frameShell.RefreshLayout).CallDeferred();
        }

        private void ShowOffer()
        {
            // With items, the message sits at the top and shrinks while the list expands and
            // scrolls. With a parsed list that has no items, the list fits its content without
            // scrolling and the message fills the space.
            bool useChangeList = _changeList?.Items is { Count: > 0 };
            _messageLabel.Visible = true;
            _messageLabel.Text = GameLocale.TrFormat("UPDATE_AVAILABLE", _package.VersionText);
            _messageLabel.VerticalAlignment = useChangeList ? VerticalAlignment.Top : VerticalAlignment.Center;
            _messageLabel.SizeFlagsVertical = useChangeList
                ? Control.SizeFlags.ShrinkBegin
                : Control.SizeFlags.ExpandFill;
            _changeListView.Visible = _changeList != null;
            _changeListView.FitContent = !useChangeList;
            _changeListView.ScrollActive = useChangeList;
            _changeListView.SizeFlagsVertical = useChangeList
                ? Control.SizeFlags.ExpandFill
                : Control.SizeFlags.ShrinkBegin;
            if (_changeList != null)
                _changeListView.Text = _changeList.ToBbCode();
            _progressBar.Visible = false;
            _spacer.Visible = false;

            // The row is rebuilt for each state so that only the current state's handlers stay
            // connected.
            ClearButtons();
            AddButton(GameLocale.Tr("UPDATE_BUTTON"), StandardButtonVariant.Green, StartDownload);
            AddButton(GameLocale.Tr("UPDATE_LATER"), StandardButtonVariant.Orange, EnterGame);
        }

        private void ShowDownloading()
        {
            // Hides the offer content and resets the bar to the indeterminate text until a
            // progress report with a known total arrives.
            _messageLabel.Visible = false;
            _changeListView.Visible = false;
            _progressBar.Visible = true;
            _progressBar.MaxValue = 1.0;
            _progressBar.Value = 0.0;
            _progressBar.StatusText = GameLocale.Tr("UPDATE_DOWNLOADING_UNKNOWN");
            _spacer.Visible = true;

            ClearButtons();
            // Cancel goes through EnterGame, which settles the dialog and cancels the token, so
            // the download's cancellation exception is then ignored.
            AddButton(GameLocale.Tr("UPDATE_CANCEL"), StandardButtonVariant.Orange, EnterGame);
            ShowCompactWindow();
        }

        private void ShowFailed()
        {
            // This can be reached after the dialog was freed or settled, for example from a late
            // exception, and then the view must not change.
            if (!GodotObject.IsInstanceValid(this) || _settled)
                return;

            _messageLabel.Visible = true;
            _messageLabel.Text = GameLocale.Tr("UPDATE_FAILED");
            _messageLabel.VerticalAlignment = VerticalAlignment.Center;
            _messageLabel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            _changeListView.Visible = false;
            _progressBar.Visible = false;
            _spacer.Visible = false;

            ClearButtons();
            // Retry reruns StartDownload from the start, which replaces the cancellation source
            // and downloads the archive again.
            AddButton(GameLocale.Tr("UPDATE_RETRY"), StandardButtonVariant.Green, StartDownload);
            AddButton(GameLocale.Tr("UPDATE_ENTER"), StandardButtonVariant.Orange, EnterGame);
            ShowCompactWindow();
        }

        private void ShowCompactWindow()
        {
            // Shrinks from the change-list size to the compact size the first time downloading or
            // failure is shown. Later calls return at once.
            if (!_changeListLayout || !GodotObject.IsInstanceValid(this)) return;
            _changeListLayout = false;
            FramedPopupWindow.PopupCenteredClamped(this, DialogWidth, DialogHeight);
            Callable.From(_frameShell.RefreshLayout).CallDeferred();
        }

        private async void StartDownload()
        {
            // This is async void, so failures are caught inside. After each await the code checks
            // validity and _settled, because EnterGame may have freed the dialog in the meantime.
            if (_settled) return;
            // Cancels and disposes the earlier attempt's source before a new one replaces it.
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _downloadCts = new CancellationTokenSource();
            var token = _downloadCts.Token;

            ShowDownloading();

            try
            {
                string workRoot = ClientUpdateInstaller.PrepareWorkRoot();
                string archivePath = System.IO.Path.Combine(workRoot, _package.FileName);
                // The Progress handler may run off the main thread, so the UI update is moved onto
                // it with CallDeferred.
                var progress = new Progress<ClientUpdateProgress>(value =>
                {
                    Callable.From(() => ApplyDownloadProgress(value)).CallDeferred();
                });

                await ClientUpdateTransfer.DownloadAsync(
                    ClientUpdateUrls.Package(_locale, _package.FileName),
                    archivePath,
                    progress,
                    token);

                if (!GodotObject.IsInstanceValid(this) || _settled) return;

                // Hashing runs on the thread pool to keep the UI responsive. The token only stops
                // the task from starting if it is already cancelled and does not interrupt the
                // hash.
                bool sha256Ok = await Task.Run(
                    () => ClientUpdateTransfer.Sha256Matches(archivePath, _package.Sha256Hex),
                    token);
                // A mismatch is logged and shown as a failure, and nothing is extracted.
                if (!sha256Ok)
                {
                    GD.PrintErr("Обновление: SHA-256 не совпал.");
                    ShowFailed();
                    return;
                }

                string staging = System.IO.Path.Combine(workRoot, "staging");
                // The archive is unpacked into a staging folder under the same work root, and both
                // paths then go to the helper.
                await Task.Run(() => ClientUpdateInstaller.ExtractArchive(archivePath, staging), token);

                if (!GodotObject.IsInstanceValid(this) || _settled) return;
                // If the helper cannot start, the failed state offers a retry or entering the
                // game.
                if (!ClientUpdateInstaller.TryLaunchHelper(workRoot, staging))
                {
                    ShowFailed();
                    return;
                }

                // Settling before Quit stops queued progress updates and late handlers from
                // touching the UI during shutdown.
                _settled = true;
                GetTree().Quit(0);
            }
            catch (OperationCanceledException)
            {
                // After EnterGame has cancelled the download, the dialog is already settled or
                // freed, so this returns. Any other cancellation is shown as a failure.
                if (_settled || !GodotObject.IsInstanceValid(this)) return;
                ShowFailed();
            }
            catch (Exception ex)
            {
                // Any other error, from preparing the work root, downloading, hashing or
                // extracting, is logged with its message and shown as a failure.
                if (!GodotObject.IsInstanceValid(this) || _settled) return;
                GD.PrintErr("Обновление: " + ex.Message);
                ShowFailed();
            }
        }

        private void ApplyDownloadProgress(ClientUpdateProgress value)
        {
            // This runs deferred, so the dialog or the bar may already be freed or settled by
            // then.
            if (!GodotObject.IsInstanceValid(this) || _settled || !GodotObject.IsInstanceValid(_progressBar))
                return;

            // With a positive total, for example Received 512 of Total 2048, the percent is
            // 512*100/2048 = 25, and the clamp caps a count above the total at 100. A null or
            // non-positive total falls back to the indeterminate text.
            if (value.Total is > 0)
            {
                int percent = (int)Math.Clamp(value.Received * 100 / value.Total.Value, 0, 100);
                _progressBar.MaxValue = value.Total.Value;
                _progressBar.Value = value.Received;
                _progressBar.StatusText = GameLocale.TrFormat("UPDATE_DOWNLOADING", percent);
            }
            else
            {
                _progressBar.MaxValue = 1.0;
                _progressBar.Value = 0.0;
                _progressBar.StatusText = GameLocale.Tr("UPDATE_DOWNLOADING_UNKNOWN");
            }
        }

        private void EnterGame()
        {
            // The guard ensures the game-entry callback runs at most once, whichever button, key
            // or close request arrives first.
            if (_settled || !GodotObject.IsInstanceValid(this))
                return;
            _settled = true;
            _downloadCts?.Cancel();
            // The callback is copied before Hide and QueueFree and invoked last, so the game is
            // entered after the dialog has been queued for freeing.
            var enterGame = _enterGame;
            Hide();
            QueueFree();
            enterGame.Invoke();
        }

        private void ClearButtons()
        {
            while (_buttonRow.GetChildCount() > 0)
            {
                var child = _buttonRow.GetChild(0);
                // RemoveChild is needed because QueueFree only frees the child later. Without it
                // the child count would never drop and the loop would not end.
                _buttonRow.RemoveChild(child);
                child.QueueFree();
            }
        }

        private void AddButton(string text, StandardButtonVariant variant, System.Action onPressed)
        {
            var button = new StandardButton
            {
                Text = text,
                Variant = variant,
                FontSize = ActionButtonFontSize,
                ButtonHeight = ActionButtonHeight
            };
            // The handler stays attached to this button only, and it goes away when ClearButtons
            // frees the button.
            button.Pressed += onPressed;
            _buttonRow.AddChild(button);
        }
    }
}
