/*
 * Shows a grid of affect icon slots, filled from either the player's active affects or the cached
 * affects of the selected entity, and keeps it in step with world and locale events. Refresh does
 * the work: it copies the visible affects, starts a despawn animation on each slot whose affect is
 * gone, packs the remaining affects in order into the slots that are not despawning, and redraws
 * any open hint. Presses reach OnSlotPressed through _GuiInput hit-testing or a slot's Pressed
 * signal, while _Input closes an open hint on any press. Frame counters shared by these paths keep
 * one physical press from being handled twice. RebuildShape and ClearForcedShape can replace the
 * slot array and its containers at runtime.
 */
using System.Collections.Generic;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;

namespace BeldeVex.UI;

/// <summary>Grid of active affect icons: the player's own, or the selected target's. Pressing a slot shows its
/// picture-and-description hint and, on the player's own grid, casts that magic; pressing the same slot again while
/// its hint is open (with a mouse) casts it and closes the hint. Any other press dismisses an open hint.</summary>
public partial class AffectGridView : Control
{
    /// <summary>
    /// Reused buffer that TryCopyVisibleAffects refills on every refresh; its order decides which
    /// slot gets which affect.
    /// </summary>
    private readonly List<PlayerAffect> _visible = new();
    /// <summary>
    /// Scratch set of the affect ids present in this refresh, used to find slots whose affect has
    /// disappeared.
    /// </summary>
    private readonly HashSet<uint> _liveIds = new();
    private AffectIconView[] _slots = System.Array.Empty<AffectIconView>();
    private GridContainer _cellGrid;
    private HBoxContainer _host;
    private TapHintPopup _hintPopup;
    /// <summary>
    /// Index of the slot whose hint is open, or -1 when no hint is open.
    /// </summary>
    private int _hintSlotIndex = -1;
    /// <summary>
    /// Process frame on which the hint was last shown; 0 means no hint has been shown yet, and
    /// IsHintGestureEcho relies on that.
    /// </summary>
    private ulong _hintShownFrame;
    private const ulong HintGestureEchoFrames = 2;
    /// <summary>
    /// Frame and slot of the last dismissal in _Input, so that OnSlotPressed ignores the same press
    /// and does not reopen the hint.
    /// </summary>
    private ulong _hintDismissedFrame;
    private int _hintDismissedSlot = -1;
    private bool _pictureHintOpen;
    private bool _worldEventsSubscribed;
    /// <summary>
    /// PersId whose affects are bound; 0 means nothing is bound or the selection is the local
    /// player.
    /// </summary>
    private int _boundTargetPersId;
    private int _forcedColumns;
    private int _forcedRows;
    private bool _hasForcedShape;
    /// <summary>
    /// Scale stored until the grid exists, because ApplyVisualScale returns early before the node
    /// is ready.
    /// </summary>
    private float _pendingVisualScale = 1f;

    /// <summary>false → the player's own active affects; true → the selected target's, in a crimson frame with the
    /// cells centred.</summary>
    public bool ShowSelectedTarget { get; set; }

    private bool UseTargetGridShape => ShowSelectedTarget;

    /// <summary>
    /// Default shape is 6x3 = 18 slots for the player's grid and 4x3 = 12 for the target's, unless
    /// RebuildShape forced another.
    /// </summary>
    private int GridColumns => _hasForcedShape ? _forcedColumns : (UseTargetGridShape ? 4 : 6);
    private int GridRows => _hasForcedShape ? _forcedRows : (UseTargetGridShape ? 3 : 3);
    private int SlotCount => GridColumns * GridRows;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        SetProcessInput(true);
        // Cells are 32 px with 2 px gaps; the default 6x3 grid is 6*32+5*2 = 202 wide and 3*32+2*2
        // = 100 tall.
        Vector2 gridSize = new(GridColumns * 32f + (GridColumns - 1) * 2, GridRows * 32f + (GridRows - 1) * 2);
        CustomMinimumSize = gridSize;
        Size = gridSize;
        _slots = new AffectIconView[SlotCount];
        BuildGrid(GridColumns, SlotCount);
        _hintPopup = new TapHintPopup();
        AddChild(_hintPopup);
        EnsureWorldEventsSubscription();
        Refresh();
        // Runs after the grid is built, because ApplyVisualScale has no effect while _slots is
        // empty.
        if (!Mathf.IsEqualApprox(_pendingVisualScale, 1f))
            ApplyVisualScale(_pendingVisualScale);
    }

    public override void _Input(InputEvent @event)
    {
        // Acts only while a hint is open; with nothing to dismiss, the press is left alone.
        if (_hintSlotIndex < 0 || _hintPopup == null || !_hintPopup.IsHintVisible)
            return;
        if (!IsDismissPress(@event))
            return;
        ulong frame = Engine.GetProcessFrames();
        // A press within two frames of the hint appearing counts as the same gesture that opened
        // it, so it does not close the hint.
        if (IsHintGestureEcho(frame))
            return;
        // Records this press so that when it reaches OnSlotPressed later in the same frame it does
        // not reopen the hint it just closed.
        _hintDismissedFrame = frame;
        _hintDismissedSlot = _hintSlotIndex;
        HideHint();
    }

    /// <summary>
    /// Counts a left-button press or the first finger's touch-down; releases and other fingers are
    /// ignored.
    /// </summary>
    private static bool IsDismissPress(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
            return true;
        if (@event is InputEventScreenTouch touch && touch.Pressed && touch.Index == 0)
            return true;
        return false;
    }

    /// <summary>
    /// Hit-tests the press against each slot itself rather than relying on the slots' own input
    /// handling.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (!IsPressEvent(@event))
            return;
        Vector2 global;
        // Maps the event position from local to canvas coordinates so it can be compared with the
        // slots' global rectangles.
        if (@event is InputEventMouseButton mouse)
            global = GetGlobalTransformWithCanvas() * mouse.Position;
        else if (@event is InputEventScreenTouch touch)
            global = GetGlobalTransformWithCanvas() * touch.Position;
        else
            return;
        for (int i = 0; i < _slots.Length; i++)
        {
            AffectIconView slot = _slots[i];
            if (slot == null || !GodotObject.IsInstanceValid(slot))
                continue;
            if (!slot.Visible)
                continue;
            if (!slot.GetGlobalRect().HasPoint(global))
                continue;
            // Lets the slot record how it was pressed, since OnSlotPressed later reads
            // LastPressIsFinger.
            slot.NotePress(@event);
            OnSlotPressed(i);
            // Consumes the event so that only this view handles the press; the first visible slot
            // under the point wins.
            AcceptEvent();
            return;
        }
    }

    private static bool IsPressEvent(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
            return true;
        if (@event is InputEventScreenTouch touch && touch.Pressed && touch.Index == 0)
            return true;
        return false;
    }

    /// <summary>
    /// Only re-entry into the tree after _Ready needs this, because _ExitTree drops the
    /// subscriptions; on first entry _Ready subscribes and refreshes.
    /// </summary>
    public override void _EnterTree()
    {
        if (IsNodeReady())
        {
            EnsureWorldEventsSubscription();
            Refresh();
        }
    }

    private void BuildGrid(int columns, int slotCount)
    {
        // Fills the whole control; on the target grid the cells are centred, on the player's grid
        // they start at the left.
        _host = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = ShowSelectedTarget ? BoxContainer.AlignmentMode.Center : BoxContainer.AlignmentMode.Begin,
        };
        _host.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_host);
        _cellGrid = CreateCellGrid(columns);
        _host.AddChild(_cellGrid);
        int slotIndex = 0;
        // GridContainer places children row by row, so slot index i sits at column i % columns.
        for (int i = 0; i < slotCount; i++)
            AddSlot(_cellGrid, slotIndex++);
    }

    /// <summary>Scales the icon cells and the gaps between them. Before the grid is built the scale is only stored
    /// and gets applied once the view is ready.</summary>
    public void ApplyVisualScale(float scale)
    {
        // Clamped to at least 0.01 so that a zero or negative scale cannot collapse the cells.
        _pendingVisualScale = Mathf.Max(0.01f, scale);
        if (!IsNodeReady() || _slots.Length == 0)
            return;
        float iconSize = 32f * _pendingVisualScale;
        // Gaps scale with the icons but never drop below 1 px: at scale 1.5 icons are 48 px with a
        // 3 px gap, and at 0.2 the gap rounds to 0 and is raised to 1.
        int gap = Mathf.Max(1, Mathf.RoundToInt(2f * _pendingVisualScale));
        int columns = GridColumns;
        int rows = GridRows;
        Vector2 gridSize = new(columns * iconSize + (columns - 1) * gap, rows * iconSize + (rows - 1) * gap);
        CustomMinimumSize = gridSize;
        Size = gridSize;
        if (_cellGrid != null)
        {
            _cellGrid.AddThemeConstantOverride("h_separation", gap);
            _cellGrid.AddThemeConstantOverride("v_separation", gap);
        }

        foreach (AffectIconView slot in _slots)
        {
            if (slot == null || !GodotObject.IsInstanceValid(slot))
                continue;
            // Every slot is resized, including empty ones, so the grid keeps its full size.
            slot.IconSizePx = iconSize;
        }
    }

    public void RebuildShape(int columns, int rows, float iconSize)
    {
        columns = Mathf.Max(1, columns);
        rows = Mathf.Max(1, rows);
        // Icons are at least 8 px; the scale is stored as iconSize / 32, so 40 px gives 1.25.
        iconSize = Mathf.Max(8f, iconSize);
        _hasForcedShape = true;
        _forcedColumns = columns;
        _forcedRows = rows;
        _pendingVisualScale = iconSize / 32f;
        if (!IsNodeReady())
            return;
        // When the column count and slot count already match, the existing slots are kept and only
        // rescaled and rebound.
        if (_cellGrid != null && _cellGrid.Columns == columns && _slots.Length == columns * rows)
        {
            ApplyVisualScale(_pendingVisualScale);
            Refresh();
            return;
        }
        // Frees the old containers and slots before a new slot array of the new size is built.
        DiscardHost();
        _slots = new AffectIconView[columns * rows];
        BuildGrid(columns, _slots.Length);
        ApplyVisualScale(_pendingVisualScale);
        Refresh();
    }

    public void ClearForcedShape()
    {
        if (!_hasForcedShape)
            return;
        _hasForcedShape = false;
        _forcedColumns = 0;
        _forcedRows = 0;
        _pendingVisualScale = 1f;
        if (!IsNodeReady())
            return;
        // Always rebuilds, even if the default shape equals the forced one, and resets the scale
        // to 1.
        DiscardHost();
        int columns = GridColumns;
        _slots = new AffectIconView[SlotCount];
        BuildGrid(columns, _slots.Length);
        ApplyVisualScale(1f);
        Refresh();
    }

    private void DiscardHost()
    {
        if (_host != null && GodotObject.IsInstanceValid(_host))
        {
            RemoveChild(_host);
            // Frees at once rather than queueing, so the old slots are gone before BuildGrid adds
            // the new ones.
            _host.Free();
        }
        _host = null;
        _cellGrid = null;
    }

    private static GridContainer CreateCellGrid(int columns)
    {
        GridContainer grid = new()
        {
            Columns = columns,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        grid.AddThemeConstantOverride("h_separation", 2);
        grid.AddThemeConstantOverride("v_separation", 2);
        return grid;
    }

    private void AddSlot(GridContainer grid, int index)
    {
        AffectIconView slot = new()
        {
            IconSizePx = 32f,
            CrimsonFrame = ShowSelectedTarget,
            Visible = true,
        };
        // The lambda captures this slot's own index, so the Pressed signal and the _GuiInput hit
        // test reach the same handler.
        slot.Pressed += (_) => OnSlotPressed(index);
        _slots[index] = slot;
        grid.AddChild(slot);
    }

    public override void _ExitTree()
    {
        // EnsureHintAboveUi may have moved the popup under another parent; the popup is hidden and
        // moved back so it stays with this view.
        if (GodotObject.IsInstanceValid(_hintPopup) && _hintPopup.GetParent() != this)
        {
            _hintPopup.HideHint();
            _hintPopup.Reparent(this);
        }

        UnsubscribeWorldEvents();
        base._ExitTree();
    }

    private void EnsureWorldEventsSubscription()
    {
        // The flag prevents duplicate handlers; if no world exists yet, the flag stays false and
        // the next Refresh tries again.
        if (_worldEventsSubscribed)
            return;
        WorldState world = GameSession.Instance?.World;
        if (world == null)
            return;
        // The target grid also follows selection and entity-list changes, because either can
        // change whose affects are shown.
        if (ShowSelectedTarget)
        {
            world.EntityAffects.Changed += Refresh;
            world.SelectedEntityChanged += Refresh;
            world.EntitiesChanged += Refresh;
        }
        else
            world.ActiveAffects.Changed += Refresh;
        if (GameLocale.Instance != null)
            GameLocale.Instance.LocaleChanged += Refresh;
        _worldEventsSubscribed = true;
    }

    private void UnsubscribeWorldEvents()
    {
        if (!_worldEventsSubscribed)
            return;
        WorldState world = GameSession.Instance?.World;
        if (world != null)
        {
            // Removes all four handlers whatever the mode; in C#, removing a handler that was
            // never added does nothing.
            world.ActiveAffects.Changed -= Refresh;
            world.EntityAffects.Changed -= Refresh;
            world.SelectedEntityChanged -= Refresh;
            world.EntitiesChanged -= Refresh;
        }
        if (GameLocale.Instance != null)
            GameLocale.Instance.LocaleChanged -= Refresh;
        _worldEventsSubscribed = false;
    }

    private void Refresh()
    {
        if (!IsNodeReady())
            return;
        EnsureWorldEventsSubscription();
        WorldState world = GameSession.Instance?.World;
        if (world == null)
        {
            _boundTargetPersId = 0;
            ClearSlots();
            return;
        }
        // A false result means there is nothing to show, so every slot is cleared at once without
        // animation.
        if (!TryCopyVisibleAffects(world))
        {
            _boundTargetPersId = 0;
            ClearSlots();
            return;
        }
        bool targetChanged = false;
        if (ShowSelectedTarget)
        {
            // A selection of the local player binds as 0 — the player's affects live in ActiveAffects, not in the
            // per-entity cache.
            EntityBrief selected = world.FindSelectedInEntities() ?? world.SelectedEntity;
            int newTarget = selected is { PersId: var p } && p != world.Player.ID ? p : 0;
            // Only the target grid can switch subjects; the player's grid never marks a change
            // here.
            targetChanged = newTarget != _boundTargetPersId;
            _boundTargetPersId = newTarget;
        }

        // On a new target the slots are rebound at once and pending despawns are cancelled, so the
        // old target's icons do not animate out.
        if (targetChanged)
        {
            BindVisibleInstant(world);
            RefreshOpenHint();
            return;
        }

        _liveIds.Clear();
        for (int i = 0; i < _visible.Count; i++)
            _liveIds.Add(_visible[i].Id);
        for (int i = 0; i < _slots.Length; i++)
        {
            AffectIconView slot = _slots[i];
            // Empty slots and slots already animating are skipped so that no despawn is started
            // twice.
            if (slot.IsDespawning || slot.AffectId == 0)
                continue;
            if (!_liveIds.Contains(slot.AffectId))
                slot.PlayDespawn(OnSlotDespawnFinished);
        }

        int liveIndex = 0;
        // Live affects are packed in order into the slots that are not despawning. If slots hold
        // A, B, C and B disappears, slot 1 animates out, A stays in slot 0 and C lands in slot 2.
        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i].IsDespawning)
                continue;
            if (liveIndex < _visible.Count)
            {
                BindSlot(i, _visible[liveIndex], world);
                liveIndex++;
            }
            else
                BindEmpty(i);
        }
        RefreshOpenHint();
    }

    private void OnSlotDespawnFinished()
    {
        if (!GodotObject.IsInstanceValid(this) || !IsNodeReady())
            return;
        // Deferred so the repacking runs after the animation callback returns, filling the slot
        // that just finished.
        CallDeferred(MethodName.Refresh);
    }

    private void BindVisibleInstant(WorldState world)
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            if (i < _visible.Count)
            {
                _slots[i].CancelDespawn();
                BindSlot(i, _visible[i], world);
            }
            else
                BindEmpty(i, instant: true);
        }
    }

    private bool TryCopyVisibleAffects(WorldState world)
    {
        // The player's grid always succeeds; the target grid needs a selected entity other than
        // the player that has a cache entry.
        if (!ShowSelectedTarget)
        {
            world.ActiveAffects.CopyVisible(_visible, SlotCount);
            return true;
        }
        EntityBrief selected = world.FindSelectedInEntities() ?? world.SelectedEntity;
        if (selected == null || selected.PersId == 0)
            return false;
        if (selected.PersId == world.Player.ID)
            return false;
        PlayerAffectList cached = world.EntityAffects.Find(selected.PersId);
        if (cached == null)
            return false;
        cached.CopyVisible(_visible, SlotCount);
        return true;
    }

    private void BindSlot(int index, PlayerAffect affect, WorldState world)
    {
        AffectIconView slot = _slots[index];
        string name = ResolveName(world, affect.Id);
        string hint = AffectHintFormatter.BuildHint(affect, name);
        slot.Visible = true;
        // Icons are not loaded here; the overlay colour comes from the remaining seconds and the
        // bar from the elapsed ratio.
        slot.Bind(affect.Id, hint, loadIcon: false, overlayText: AffectHintFormatter.BuildOverlay(affect),
            overlayColor: AffectHintFormatter.OverlayColor(affect.RemainingSeconds),
            elapsedRatio: AffectHintFormatter.ElapsedRatio(affect));
    }

    private void BindEmpty(int index, bool instant = false)
    {
        AffectIconView slot = _slots[index];
        // Instant clearing cancels a running despawn so the slot empties at once.
        if (instant)
            slot.CancelDespawn();
        slot.Bind(0, null, loadIcon: false, overlayText: null, overlayColor: null);
        slot.Visible = true;
        // Emptying the slot whose hint is open also closes that hint.
        if (_hintSlotIndex == index)
            HideHint();
    }

    private void ClearSlots()
    {
        for (int i = 0; i < _slots.Length; i++)
            BindEmpty(i, instant: true);
    }

    private void OnSlotPressed(int index)
    {
        if (index < 0 || index >= _slots.Length)
            return;
        AffectIconView slot = _slots[index];
        if (!slot.Visible || slot.AffectId == 0)
            return;

        ulong frame = Engine.GetProcessFrames();
        // Ignores the press that _Input used on this same frame to dismiss this slot's hint.
        if (frame == _hintDismissedFrame && index == _hintDismissedSlot)
            return;

        string text = slot.TooltipText;
        // Hint text falls back from the slot tooltip to the resolved name, and then to the numeric
        // affect id.
        if (string.IsNullOrEmpty(text))
        {
            WorldState world = GameSession.Instance?.World;
            text = world != null ? ResolveName(world, slot.AffectId) : "";
        }
        if (string.IsNullOrEmpty(text))
            text = slot.AffectId.ToString();

        // Touch presses and mobile platforms never cast on the second press; it only closes the
        // hint.
        bool fingerOnly = UiMetrics.IsMobilePlatform() || slot.LastPressIsFinger;
        ulong frameEcho = Engine.GetProcessFrames();
        if (IsHintGestureEcho(frameEcho))
            return;

        // A second press on the slot whose hint is open, on a later frame, closes the hint and
        // casts the magic first if the press was not a finger and the grid is the player's.
        if (_hintSlotIndex == index && _hintPopup.IsHintVisible && frameEcho != _hintShownFrame)
        {
            if (!fingerOnly && !ShowSelectedTarget)
                GameSession.Instance?.UseMagic((int)slot.AffectId);
            HideHint();
            return;
        }

        // The first press opens the hint and, on the player's grid, also casts the magic.
        _hintShownFrame = frameEcho;
        ShowAffectPictureHint(index, slot, text);
        if (!ShowSelectedTarget)
            GameSession.Instance?.UseMagic((int)slot.AffectId);
    }

    private void ShowAffectPictureHint(int index, AffectIconView slot, string text)
    {
        EnsureHintAboveUi();
        _hintSlotIndex = index;
        _pictureHintOpen = true;
        // Shows the hint at once with whatever icon is cached, or as text only, and then asks for
        // the texture.
        Texture2D icon = slot.IconTexture ?? TryAffectTexture(slot.AffectId);
        _hintPopup.ShowDocument(slot, BuildAffectPictureHint(icon, text));
        if (icon != null)
            return;
        if (!ImageService.TryGetInstance(out ImageService images))
            return;
        uint affectId = slot.AffectId;
        images.RequestAffect(affectId, (texture) =>
        {
            if (!GodotObject.IsInstanceValid(this) || !GodotObject.IsInstanceValid(slot) ||
                !GodotObject.IsInstanceValid(_hintPopup))
                return;
            // The texture arrives later, so it replaces the hint only if the same slot still holds
            // the same affect with its hint open.
            if (_hintSlotIndex != index || slot.AffectId != affectId || !_hintPopup.IsHintVisible || texture == null)
                return;
            _hintPopup.ShowDocument(slot, BuildAffectPictureHint(texture, text));
        });
    }

    private void EnsureHintAboveUi()
    {
        if (!GodotObject.IsInstanceValid(_hintPopup))
            return;
        // Reparents under the hint controller, or else the scene root, so the popup draws above
        // the rest of the UI.
        Node parent = HintController.Instance != null && GodotObject.IsInstanceValid(HintController.Instance) ? HintController.Instance : GetTree()?.Root;
        if (parent != null && _hintPopup.GetParent() != parent)
            _hintPopup.Reparent(parent);
        _hintPopup.TopLevel = false;
        _hintPopup.ZAsRelative = true;
        _hintPopup.ZIndex = 20;
        // The popup ignores the mouse so it never blocks presses meant for the slots.
        _hintPopup.MouseFilter = MouseFilterEnum.Ignore;
    }

    private bool IsHintGestureEcho(ulong frame)
    {
        // True from the frame the hint was shown through the next two frames: shown on frame 100,
        // presses on frames 100 to 102 are echoes and frame 103 is not.
        return _hintShownFrame != 0 &&
               frame >= _hintShownFrame &&
               frame - _hintShownFrame <= HintGestureEchoFrames;
    }

    private static HintDocument BuildAffectPictureHint(Texture2D icon, string text)
    {
        // Splits at the first newline: "Haste\nSpeed +10" gives the bold title "Haste" and the
        // body "Speed +10". Text that starts with a newline keeps the whole text as its title.
        int newline = text.IndexOf('\n');
        string title = newline < 0 ? text : text.Substring(0, newline);
        string body = newline < 0 ? "" : text.Substring(newline + 1).Trim();
        if (string.IsNullOrEmpty(title))
            title = text;

        HintDocument document = new();
        if (icon != null)
            document.AddIconText(icon, 48f, 48f, 8f, title, fontPx: 16, bold: true,
                align: HintAlign.Left);
        else
            document.AddText(title, fontPx: 16, bold: true, wrap: true);
        if (body.Length > 0)
            document.AddText(body, HintPalette.Description, 16, wrap: true);
        document.Seal();
        return document;
    }

    private static Texture2D TryAffectTexture(uint affectId)
    {
        // Looks only in the cache and never starts a request; ShowAffectPictureHint makes the
        // request itself.
        if (affectId == 0 || !ImageService.TryGetInstance(out ImageService images))
            return null;
        if (!images.TryGetCachedTexture(ImageCategory.Affects, affectId, out Texture2D texture))
            return null;
        return texture;
    }

    private void RefreshOpenHint()
    {
        // Redraws the open hint after a rebind so it shows the slot's new text, or closes it if
        // the slot no longer has an affect.
        if (_hintSlotIndex < 0 || !_hintPopup.IsHintVisible)
            return;
        if (_hintSlotIndex >= _slots.Length)
        {
            HideHint();
            return;
        }
        AffectIconView slot = _slots[_hintSlotIndex];
        if (!slot.Visible || slot.AffectId == 0 || string.IsNullOrEmpty(slot.TooltipText))
        {
            HideHint();
            return;
        }
        if (_pictureHintOpen)
            ShowAffectPictureHint(_hintSlotIndex, slot, slot.TooltipText);
        else
            _hintPopup.ShowAt(slot, slot.TooltipText);
    }

    private void HideHint()
    {
        _hintSlotIndex = -1;
        _pictureHintOpen = false;
        _hintPopup?.HideHint();
    }

    private static string ResolveName(WorldState world, uint affectId)
    {
        // The affect catalogue name is tried first, then the caption of the magic with the same
        // id, and the empty string if neither exists.
        string catalogName = world.Affects.Find(affectId)?.Name;
        if (!string.IsNullOrEmpty(catalogName))
            return catalogName;
        return world.Magics.FindById(affectId)?.Caption ?? "";
    }
}
