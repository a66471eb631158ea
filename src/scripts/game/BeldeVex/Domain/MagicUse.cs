namespace BeldeVex.Domain;

/// <summary>Cast cooldown and target defaults for magic book / hotbar uses.</summary>
public static class MagicUse
{
    public const int UseCooldownMs = 1000;

    private static long _lastUseMs;

    public static bool CanUseNow()
    {
        return System.Environment.TickCount64 - _lastUseMs >= UseCooldownMs;
    }

    public static void MarkUsed()
    {
        _lastUseMs = System.Environment.TickCount64;
    }

    /// <summary>Uses the visible selected target, never a map-click entity index.</summary>
    public static int ResolveTargetPersId(WorldState world)
    {
        return world.FindSelectedInEntities()?.PersId ?? 0;
    }
}
