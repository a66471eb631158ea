/*
 * Builds the localized line announcing that a player with a stored relation has entered, filling
 * the name into the key for that relation; blank names and other modes give an empty string.
 */
using BeldeVex.Autoload;

namespace BeldeVex.Domain;

public static class PlayerRelationMessages
{
    public static string FormatEntered(OnlinePlayerUserMode mode, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "";
        return mode switch
        {
            OnlinePlayerUserMode.Friend => GameLocale.TrFormat("REL_ENTER_FRIEND", name),
            OnlinePlayerUserMode.Enemy => GameLocale.TrFormat("REL_ENTER_ENEMY", name),
            OnlinePlayerUserMode.Ignored => GameLocale.TrFormat("REL_ENTER_IGNORE", name),
            OnlinePlayerUserMode.Student => GameLocale.TrFormat("REL_ENTER_STUDENT", name),
            _ => "",
        };
    }
}
