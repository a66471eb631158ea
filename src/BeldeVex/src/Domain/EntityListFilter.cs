using System.Collections.Generic;

namespace BeldeVex.Domain
{
    /// <summary>
    /// Partitions entities for player GROUP vs NEARBY panels.
    /// </summary>
    public static class EntityListFilter
    {
        public static bool IsGroupPanelEntity(EntityBrief entity, int playerId, uint playerGroupLeaderId)
        {
            if (playerId > 0 && entity.PersId == playerId)
                return true;

            if (playerGroupLeaderId <= 0)
                return false;

            return entity.GroupLeaderId > 0 && entity.GroupLeaderId == playerGroupLeaderId;
        }

        public static void AddGroupEntities(
            List<EntityBrief> result,
            IReadOnlyList<EntityBrief> entities,
            int playerId,
            uint playerGroupLeaderId)
        {
            foreach (var entity in entities)
            {
                if (IsGroupPanelEntity(entity, playerId, playerGroupLeaderId))
                    result.Add(entity);
            }
        }

        public static void AddNearbyEntities(
            List<EntityBrief> result,
            IReadOnlyList<EntityBrief> entities,
            int playerId,
            uint playerGroupLeaderId)
        {
            foreach (var entity in entities)
            {
                if (!IsGroupPanelEntity(entity, playerId, playerGroupLeaderId))
                    result.Add(entity);
            }
        }
    }
}
