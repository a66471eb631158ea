namespace BeldeVex.Domain;

using BeldeVex.Protocol;

/// <summary>
/// Original-client movement gates. A group member is controlled by that
/// group's leader, so ordinary members cannot move or teleport directly.
/// </summary>
public static class MovementControl
{
    public static bool CanControlMovement(TPlayerInfo player)
    {
        return player.GroupLeaderId == 0 || player.IsGroupLeader;
    }

    public static bool IsDirectionVisible(TDSLoc loc, TPlayerInfo player, MoveDirection direction)
    {
        return CanControlMovement(player) && loc.CanMove(direction);
    }

    public static bool IsDirectionEnabled(
        TDSLoc loc,
        TPlayerInfo player,
        MoveDirection direction,
        bool moveBlocked)
    {
        return IsDirectionVisible(loc, player, direction) && !moveBlocked;
    }
}
