/*
 * Builds the hover hint for a map cell in two forms: a BBCode string (Build) and a structured
 * HintDocument (BuildDocument). Both take the name, location id, region name and key requirement.
 * The overloads that take a cell look up the region name through the session's map, and both forms
 * get the key line from FormatKeyLine via the item cache.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Items;
using BeldeVex.Protocol;
using BeldeVex.UI;
using Godot;
using System;
using System.Text;

namespace BeldeVex.Map;

/// <summary>Строки подсказки локации в ячейке карты.</summary>
public static class MapLocationHintBuilder
{
    /// <summary>
    /// Used only by the BBCode form; the document form uses HintPalette.Requirement instead.
    /// </summary>
    private const string KeyLineColor = "#ff0000";

    public static string Build(TDSCell cell)
    {
        // A RegionID of 0 or less skips the lookup, leaving an empty name, so no region line is
        // added.
        string regionName = "";
        if (cell.RegionID > 0)
            GameSession.Instance.World.Map.TryGetRegionName(cell.RegionID, out regionName);
        return Build(cell.Name, cell.ID, regionName, cell.KeyID);
    }

    /// <summary>Структурированная подсказка из той же модели, что и строковый вариант.</summary>
    public static HintDocument BuildDocument(TDSCell cell)
    {
        string regionName = "";
        if (cell.RegionID > 0)
            GameSession.Instance.World.Map.TryGetRegionName(cell.RegionID, out regionName);

        // иконка типа локации
        Texture2D typeIcon = null;
        // Only a nonzero LocType asks for an icon; GetCT can still return null, and then the name
        // is shown centred without one.
        if (cell.LocType != 0)
            typeIcon = MapLocIcons.GetCT(cell);

        return BuildDocument(cell.Name, cell.ID, regionName, cell.KeyID, typeIcon);
    }

    public static HintDocument BuildDocument(string name, int locationId, string regionName, int keyId, Texture2D typeIcon)
    {
        var doc = new HintDocument();
        // A blank name falls back to the localized default location name.
        string nameLower = string.IsNullOrWhiteSpace(name) ? GameLocale.Tr("LOCATION_DEFAULT") : name;
        if (typeIcon != null)
            doc.AddIconText(typeIcon, 16f, 16f, 4f, nameLower, 24, true, null, HintAlign.Left, false);
        else
            doc.AddText(nameLower, null, 24, true, false, HintAlign.Center, 0f);

        if (locationId > 0)
            doc.AddText($"#{locationId}", HintPalette.Secondary, 16, false, false, HintAlign.Center, 0f);

        // The divider appears when a region or any positive key id follows, even if FormatKeyLine
        // then yields no key line.
        if (!string.IsNullOrWhiteSpace(regionName) || keyId > 0)
            doc.AddRule();

        if (!string.IsNullOrWhiteSpace(regionName))
        {
            doc.AddText(regionName, HintPalette.Secondary, 16, false, true, HintAlign.Left, 0f);
        }

        string keyLine = FormatKeyLine(keyId);
        if (!string.IsNullOrEmpty(keyLine))
        {
            doc.AddText(keyLine, HintPalette.Requirement, 16, false, true, HintAlign.Left, 0f);
        }

        doc.Seal();
        return doc;
    }

    public static string Build(string name, int locationId, string regionName, int keyId)
    {
        var bb = new StringBuilder();
        string nameLower = string.IsNullOrWhiteSpace(name) ? GameLocale.Tr("LOCATION_DEFAULT") : name;
        // Example: name "Gate" with id 42 gives "Gate (#42)".
        if (locationId > 0)
            bb.Append(EscapeBbcode(nameLower)).Append(" (#").Append(locationId).Append(')');
        else
            bb.Append(EscapeBbcode(nameLower));

        if (!string.IsNullOrWhiteSpace(regionName))
        {
            bb.Append('\n');
            bb.Append(EscapeBbcode(regionName));
        }

        string keyLine = FormatKeyLine(keyId);
        if (!string.IsNullOrEmpty(keyLine))
        {
            bb.Append('\n');
            bb.Append("[color=").Append(KeyLineColor).Append(']');
            bb.Append(EscapeBbcode(keyLine));
            bb.Append("[/color]");
        }

        return bb.ToString();
    }

    /// <summary>
    /// Returns null when there is no key, the ItemInfo is empty or the item has no display name;
    /// otherwise the localized "key required" text with the item name.
    /// </summary>
    public static string FormatKeyLine(int keyId)
    {
        if (keyId <= 0)
            return null;

        ItemInfo info = GameSession.Instance.World.Items.GetOrRequest((uint)keyId, 0);
        if (info.IsEmpty)
            return null;

        string itemName = ItemHintBuilder.GetDisplayName(info);
        if (string.IsNullOrWhiteSpace(itemName))
            return null;

        return GameLocale.TrFormat("MAP_KEY_REQUIRED", itemName);
    }

    private static string EscapeBbcode(string text) =>
        text.Replace("[", "[lb]", StringComparison.Ordinal);
}
