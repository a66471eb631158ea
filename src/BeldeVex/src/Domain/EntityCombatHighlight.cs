namespace BeldeVex.Domain
{
    /// <summary>
    /// Priority rules for entity list card border (highest wins).
    /// </summary>
    public static class EntityCombatHighlight
    {
        public static EntityCardHighlight Resolve(
            EntityBrief entity,
            TPlayerInfo player,
            System.Collections.Generic.IReadOnlyList<EntityBrief> groupEntities,
            EntityBrief selectedEntity,
            EntityIdentity attackTargetIdentity)
        {
            var entityId = EntityIdentity.From(entity);

            if (attackTargetIdentity.IsValid && entityId == attackTargetIdentity)
                return EntityCardHighlight.AttackTarget;

            if (entity.InWarId != 0 && IsInWarWithPlayerSide(entity.InWarId, player.ID, groupEntities))
                return EntityCardHighlight.AttackingPlayer;

            if (selectedEntity != null && entityId == EntityIdentity.From(selectedEntity))
                return EntityCardHighlight.Selected;

            return EntityCardHighlight.None;
        }

        private static bool IsInWarWithPlayerSide(int inWarId, int playerId, System.Collections.Generic.IReadOnlyList<EntityBrief> groupEntities)
        {
            if (inWarId == 0)
                return false;

            if (inWarId == playerId)
                return true;

            foreach (var ee in groupEntities)
            {
                if (ee.PersId == inWarId)
                    return true;
            }

            return false;
        }
    }
}
