/*
 * Shows the online players of a bound WorldState as a scrolling list of reusable rows, filtered by
 * a case-insensitive substring of the nickname. Bind and SetActive subscribe to online-player and
 * clan-image changes only while the list is active, and each change schedules a deferred Refresh.
 * Refresh copies the sorted entries, filters them into a buffer, and hands that buffer to
 * RebuildRows, which fills up to 128 pooled rows of fixed height. A resize triggers one deferred
 * rebuild, and only when the usable row width changes. Row clicks are passed on as RowActivated
 * and NickPressed only while the list is active and accepts the pointer.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI
{
    /// <summary>VBox полного списка онлайн-игроков.</summary>
    public partial class ChatPlayerListView : DragPanScroll
    {
        /// <summary>
        /// Rows are created on demand and kept; unused ones are hidden rather than freed.
        /// </summary>
        private readonly List<ChatPlayerListRow> _rowPool = new();
        /// <summary>
        /// Refilled by CopySortedEntries on every Refresh, so the sort order comes from the
        /// online-player store.
        /// </summary>
        private readonly List<OnlinePlayerEntry> _entriesBuffer = new();
        /// <summary>
        /// Filtered subset that RebuildRows reads; RefreshLayout and resize rebuilds reuse it
        /// without querying the world again.
        /// </summary>
        private readonly List<OnlinePlayerEntry> _visibleEntriesBuffer = new();
        private const int MaxRowPool = 128;
        private VBoxContainer _rows;

        private bool _pointerEnabled = true;
        private WorldState _world;
        private bool _isActive;
        private string _nameFilter = "";
        /// <summary>
        /// Starts at -1, which differs from any real width (RowLayoutWidth never returns less than
        /// 1), so the first resize after activation always rebuilds.
        /// </summary>
        private float _rowLayoutWidth = -1f;
        /// <summary>
        /// True only inside RebuildRows; resize handlers check it and skip re-entrant rebuilds.
        /// </summary>
        private bool _rebuildingRows;
        /// <summary>
        /// Allows only one deferred FlushResizeRefresh to be pending at a time.
        /// </summary>
        private bool _resizeRefreshQueued;

        public event Action<string, Vector2> RowActivated;
        public event Action<string> NickPressed;

        public override void _Ready()
        {
            PanOverChildContent = true;
            ShowScrollbar = false;
            ClipChildContents = true;
            base._Ready();
            SizeFlagsVertical = SizeFlags.ExpandFill;
            SizeFlagsHorizontal = SizeFlags.ExpandFill;

            var panel = new StyleBoxFlat
            {
                BgColor = new Color(0.82f, 0.81f, 0.74f),
                BorderColor = new Color(0.55f, 0.54f, 0.48f),
                BorderWidthLeft = 1,
                BorderWidthRight = 1,
                BorderWidthTop = 1,
                BorderWidthBottom = 1,
                ContentMarginLeft = 2,
                ContentMarginRight = 2
            };
            AddThemeStyleboxOverride("panel", panel);

            _rows = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkBegin,
                Alignment = BoxContainer.AlignmentMode.Begin
            };
            _rows.AddThemeConstantOverride("separation", 0);
            AddChild(_rows, false, InternalMode.Disabled);
            // Resizes only schedule work; OnSelfResized decides whether a rebuild is needed.
            Resized += OnSelfResized;
            PlayerListIconCatalog.Warmup();
        }

        /// <summary>Ширина строки списка — как у чата (padding панели).</summary>
        private float RowLayoutWidth()
        {
            float pad = 0f;
            if (GetThemeStylebox("panel") is StyleBox panel)
                pad = panel.GetMargin(Side.Left) + panel.GetMargin(Side.Right);
            // Example: Size.X 200.6 with panel margins of 2 and 2 gives floor(196.6) = 196; the
            // Max keeps the width at least 1 for a collapsed panel.
            return Mathf.Max(1f, Mathf.Floor(Size.X - pad));
        }

        private void OnSelfResized()
        {
            // Перестройка строк реентерабельна с layout-событями вложенных Label (ResetSize внутри
            // FinalizeMinSize). Синхронный Rebuild изнутри Resized/FlushResizeRefresh даёт бесконечный
            // цикл. Один отложенный Refresh на пачку Resized.
            if (_rebuildingRows || _resizeRefreshQueued || !_isActive || !IsNodeReady())
                return;
            // An unchanged width needs no rebuild, so height-only resizes cost nothing.
            if (Mathf.IsEqualApprox(RowLayoutWidth(), _rowLayoutWidth))
                return;
            _resizeRefreshQueued = true;
            Callable.From(FlushResizeRefresh).CallDeferred();
        }

        private void FlushResizeRefresh()
        {
            // Cleared first so that a later Resized can queue a new flush even if this one returns
            // early.
            _resizeRefreshQueued = false;
            // The node may be freed or deactivated between queueing and running, so every guard is
            // checked again.
            if (!GodotObject.IsInstanceValid(this) || _rebuildingRows || !_isActive || !IsNodeReady())
                return;
            if (Mathf.IsEqualApprox(RowLayoutWidth(), _rowLayoutWidth))
                return;
            RebuildRows();
        }

        /// <summary>Задаёт источник данных; подписка на события — только у активного списка.</summary>
        public void Bind(WorldState world)
        {
            // Rebinding the same world keeps the existing subscriptions.
            if (ReferenceEquals(_world, world))
                return;
            // Unsubscribes from the previous world before the reference is replaced; otherwise
            // those handlers could no longer be removed.
            StopListening();
            _world = world;
            if (_isActive)
                StartListening();
        }

        /// <summary>Показывает или прячет список вкладки.</summary>
        public void SetActive(bool active)
        {
            if (_isActive == active)
                return;
            _isActive = active;
            // With no world, only the flag changes; a later Bind subscribes if the list is still
            // active.
            if (_world == null)
                return;
            if (active)
            {
                StartListening();
                QueueRefresh();
            }
            else
            {
                StopListening();
                // Rows stay in the pool and are reused on the next activation.
                HideAllRows();
            }
        }

        /// <summary>Пересобирает строки после смены utility (viewport + размер чата) без ожидания layout.</summary>
        public void RefreshLayout()
        {
            if (!_isActive || !IsNodeReady())
                return;
            // Rebuilds from the last filtered buffer; it does not call Refresh and does not
            // reapply the filter.
            RebuildRows();
        }

        private void StartListening()
        {
            if (_world == null)
                return;
            // Removing before adding keeps exactly one subscription when StartListening runs more
            // than once.
            _world.OnlinePlayers.Changed -= QueueRefresh;
            _world.OnlinePlayers.Changed += QueueRefresh;
            _world.Clans.ClanImageChanged -= OnClanImageChanged;
            _world.Clans.ClanImageChanged += OnClanImageChanged;
        }

        private void StopListening()
        {
            if (_world == null)
                return;
            _world.OnlinePlayers.Changed -= QueueRefresh;
            _world.Clans.ClanImageChanged -= OnClanImageChanged;
        }

        public override void _ExitTree() => StopListening();

        /// <summary>
        /// Deferred, so Refresh runs later on the main loop instead of inside the raising event.
        /// </summary>
        private void QueueRefresh() => CallDeferred(nameof(Refresh));

        private void OnClanImageChanged(uint clanId) => QueueRefresh();

        /// <summary>
        /// Лобби: список виден и двигается, но строки не принимают клики (MouseFilterEnum.Ignore на строках).
        /// </summary>
        public void SetPointerEnabled(bool playerListInteractive)
        {
            _pointerEnabled = playerListInteractive;
            // The list stops pointer input while rows use Pass, so a click handled by a row still
            // propagates to its parents.
            MouseFilter = playerListInteractive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            if (IsNodeReady())
                ApplyPointerEnabledToRows(playerListInteractive);
        }

        private void ApplyPointerEnabledToRows(bool enabled)
        {
            foreach (var row in _rowPool)
            {
                if (!GodotObject.IsInstanceValid(row))
                    continue;
                row.MouseFilter = enabled ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
                row.TooltipText = "";
            }
        }

        /// <summary>Фильтр по нику (подстрока, без учёта регистра); пустая строка — без фильтра.</summary>
        public void SetNameFilter(string filter)
        {
            // Null is treated as an empty filter, which shows every player.
            filter ??= string.Empty;
            if (_nameFilter == filter)
                return;
            _nameFilter = filter;
            // Refreshes at once when possible; otherwise the deferred Refresh applies the filter
            // later, or returns if the list is still inactive.
            if (_isActive && IsNodeReady())
                Refresh();
            else
                QueueRefresh();
        }

        public void Refresh()
        {
            if (_world == null || !IsNodeReady() || !_isActive)
                return;
            _world.OnlinePlayers.CopySortedEntries(_entriesBuffer);
            _visibleEntriesBuffer.Clear();
            for (int i = 0; i < _entriesBuffer.Count; i++)
            {
                var entry = _entriesBuffer[i];
                if (MatchesNameFilter(entry, _nameFilter))
                    _visibleEntriesBuffer.Add(entry);
            }

            RebuildRows();
        }

        private static bool MatchesNameFilter(OnlinePlayerEntry entry, string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return true;
            // When a filter is set, entries with no name never match.
            return !string.IsNullOrEmpty(entry.Name)
                && entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
        }

        private void HideAllRows()
        {
            foreach (var row in _rowPool)
                row.Visible = false;
            // Zero minimum height collapses the scroll range, and the clamp below then resets the
            // offset.
            _rows.CustomMinimumSize = Vector2.Zero;
            ClampScrollAfterContentResize();
        }

        private void ClampScrollAfterContentResize()
        {
            if (!IsNodeReady())
                return;
            var vbar = GetVScrollBar();
            // Keeps the offset within the new range; for example, 500 clamps to 120 when MaxValue
            // drops to 120 after the list shrinks.
            ScrollVertical = (int)Mathf.Clamp(ScrollVertical, 0, vbar.MaxValue);
        }

        /// <summary>
        /// Высота строки зафиксирована как у чата (ChatPlayerListRow.RowHeight).
        /// </summary>
        private void RebuildRows()
        {
            var rowW = RowLayoutWidth();
            _rowLayoutWidth = rowW;
            _rebuildingRows = true;
            try
            {
                int total = _visibleEntriesBuffer.Count;
                if (total == 0)
                {
                    HideAllRows();
                    return;
                }

                // Показывается не больше MaxRowPool строк.
                int used = total > MaxRowPool ? MaxRowPool : total;
                EnsureRowPoolSize(used);

                // The content height is set directly, for example 20 rows × RowHeight, instead of
                // waiting for the VBox layout.
                _rows.CustomMinimumSize = new Vector2(0f, used * ChatPlayerListRow.RowHeight);
                ClampScrollAfterContentResize();

                uint selfId = (uint)_world.Player.ID;
                // Walks the whole pool so that rows past the used count are hidden.
                for (int i = 0; i < _rowPool.Count; i++)
                {
                    var row = _rowPool[i];
                    if (i >= used)
                    {
                        row.Visible = false;
                        continue;
                    }

                    row.Visible = true;
                    row.CustomMinimumSize = new Vector2(0f, ChatPlayerListRow.RowHeight);
                    row.Size = new Vector2(rowW, ChatPlayerListRow.RowHeight);
                    // The local player's ID and the clan registry are passed to each row together
                    // with its entry and width.
                    row.Bind(_visibleEntriesBuffer[i], selfId, _world.Clans, rowW);
                }

                // Rows created by EnsureRowPoolSize start without the current pointer setting, so
                // it is applied again after every rebuild.
                ApplyPointerEnabledToRows(_pointerEnabled);
            }
            finally
            {
                // Cleared even on the empty-list early return or an exception, so resize handling
                // does not stay blocked.
                _rebuildingRows = false;
            }
        }

        private void EnsureRowPoolSize(int required)
        {
            // The pool only grows, and never beyond MaxRowPool.
            while (_rowPool.Count < required && _rowPool.Count < MaxRowPool)
            {
                var row = new ChatPlayerListRow
                {
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    SizeFlagsVertical = SizeFlags.ShrinkBegin,
                    Visible = false
                };
                // Handlers are attached once when a row is created; pooled rows keep them for
                // their whole lifetime.
                row.Activated += OnRowActivated;
                row.NickPressed += OnNickPressed;
                _rows.AddChild(row);
                _rowPool.Add(row);
            }
        }

        private void OnRowActivated(string playerName, Vector2 menuCenterCanvasGlobal)
        {
            // Clicks that arrive while the list is hidden, in lobby mode, or without a name are
            // dropped.
            if (!_isActive || !_pointerEnabled || string.IsNullOrEmpty(playerName))
                return;
            RowActivated?.Invoke(playerName, menuCenterCanvasGlobal);
        }

        private void OnNickPressed(string playerName)
        {
            if (!_isActive || !_pointerEnabled || string.IsNullOrEmpty(playerName))
                return;
            NickPressed?.Invoke(playerName);
        }
    }
}
