/*
 * Holds which UI panel each of the six action-button slots opens, stored as one panel id per slot
 * and starting from a fixed default set. Out-of-range slots read as an empty string. Writes to
 * such slots, or writes of empty ids, are ignored, so each slot keeps a non-empty id.
 */
namespace BeldeVex.Domain;

/// <summary>Per-character quick-access panel bindings for the right-side action buttons.</summary>
public sealed class ActionButtonBindings
{
    public const int LandscapeSlotCount = 3;
    public const int SlotCount = 6;

    private readonly string[] _panelIds = new string[SlotCount];

    public ActionButtonBindings()
    {
        ResetDefaults();
    }

    public void ResetDefaults()
    {
        _panelIds[0] = "panel.inventory";
        _panelIds[1] = "panel.skills";
        _panelIds[2] = "panel.quests";
        _panelIds[3] = "panel.group";
        _panelIds[4] = "panel.world_map";
        _panelIds[5] = "panel.bank";
    }

    public string GetPanelId(int slot)
    {
        if (slot < 0 || slot >= SlotCount)
            return "";
        return _panelIds[slot];
    }

    public void SetPanelId(int slot, string panelId)
    {
        if (slot < 0 || slot >= SlotCount || string.IsNullOrEmpty(panelId))
            return;
        _panelIds[slot] = panelId;
    }

    public ActionButtonBindings Clone()
    {
        // The copy starts from its own defaults and then gets every slot overwritten, so it shares
        // no array with this instance.
        var copy = new ActionButtonBindings();
        for (var i = 0; i < SlotCount; i++)
            copy._panelIds[i] = _panelIds[i];
        return copy;
    }
}
