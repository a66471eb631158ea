/*
 * Builds radial-menu entries that set how the local player regards another player, identified by
 * nick, and applies the chosen relation. AppendMenuItems adds one item per relation mode, with a
 * check mark on the current one, plus a clear item when any relation is set. Each item's callback
 * calls Apply with the trimmed nick and its mode. Apply sets the relation through the world state,
 * and only when a player newly becomes ignored does it post a notice: a whisper if that player was
 * in the online list, otherwise a local chat line followed by a chat-changed event.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Scenes.Radial;

namespace BeldeVex.Scenes
{
    /// <summary>
    /// Player-relation actions (friend/enemy/ignore/student) for radial menus.
    /// </summary>
    public static class PlayerRelationActions
    {
        public static void AppendMenuItems(List<RadialMenuItem> items, string nick)
        {
            // A blank or whitespace-only nick adds nothing and leaves items unchanged.
            if (string.IsNullOrWhiteSpace(nick))
            {
                return;
            }

            var session = GameSession.Instance;
            WorldState world = session.World;
            // Relations are made loaded before Relations.Get reads the current mode below.
            world.EnsureRelationsLoaded();
            nick = nick.Trim();
            // The nick is trimmed first, so " Alice " matches the player's own name "alice" and no
            // menu is offered for oneself.
            if (string.Equals(nick, world.Player.Name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            OnlinePlayerUserMode current = world.Relations.Get(nick);
            // Items are appended in a fixed order: friend, enemy, ignore, student, then the
            // optional clear entry.
            AddMode(items, "friend", GameLocale.Tr("CHAT_MENU_FRIEND"), OnlinePlayerUserMode.Friend, current, nick);
            AddMode(items, "enemy", GameLocale.Tr("CHAT_MENU_ENEMY"), OnlinePlayerUserMode.Enemy, current, nick);
            AddMode(items, "ignore", GameLocale.Tr("CHAT_MENU_IGNORE"), OnlinePlayerUserMode.Ignored, current, nick);
            AddMode(items, "student", GameLocale.Tr("CHAT_MENU_STUDENT"), OnlinePlayerUserMode.Student, current, nick);

            // Clearing is offered only when a relation is already set.
            if (current != OnlinePlayerUserMode.None)
            {
                items.Add(new RadialMenuItem("remove",
                    GameLocale.Tr("CHAT_MENU_CLEAR"),
                    () => Apply(nick, OnlinePlayerUserMode.None)));
            }
        }

        private static void AddMode(
            List<RadialMenuItem> items,
            string iconId,
            string caption,
            OnlinePlayerUserMode mode,
            OnlinePlayerUserMode current,
            string nick)
        {
            // Only the mode equal to current gets the mark; with current Enemy, the enemy caption
            // becomes "✓ " plus its text.
            if (current == mode)
            {
                caption = "✓ " + caption;
            }

            // The lambda captures this call's nick and mode, so each item applies its own mode
            // when chosen.
            items.Add(new RadialMenuItem(iconId, caption, () => Apply(nick, mode)));
        }

        private static void Apply(string nick, OnlinePlayerUserMode mode)
        {
            var session = GameSession.Instance;
            WorldState world = session.World;
            world.EnsureRelationsLoaded();

            // Both facts are read before the relation changes, so they describe the state prior to
            // this action.
            bool wasOnline = world.OnlinePlayers.TryFindByName(nick, out _);
            bool wasIgnored = world.Relations.IsIgnored(nick);

            // A false result ends here with no notice.
            if (!world.SetPlayerRelation(nick, mode))
            {
                return;
            }

            // A notice follows only for a fresh ignore; selecting ignore again or setting any
            // other mode stays silent.
            if (mode != OnlinePlayerUserMode.Ignored || wasIgnored)
            {
                return;
            }

            if (wasOnline)
            {
                session.ConnectDialog.SayWhisper("[" + nick + "]: ", GameLocale.Tr("REL_IGNORE_WHISPER"));
            }
            else
            {
                // An ignore notice is appended to the local chat, and RaiseChatChanged below lets
                // listeners pick it up.
                world.Chat.Append(
                    ChatMessageKind.General,
                    GameLocale.Tr("REL_IGNORE_HIDDEN"),
                    "",
                    "",
                    48);
                world.RaiseChatChanged();
            }
        }
    }
}
