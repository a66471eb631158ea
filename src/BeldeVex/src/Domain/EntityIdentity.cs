using System;

namespace BeldeVex.Domain
{
    /// <summary>
    /// Identity for entity list row selection (NPCs and players).
    /// </summary>
    public readonly struct EntityIdentity : IEquatable<EntityIdentity>
    {
        public int PersId { get; init; }
        public bool IsFamil { get; init; }
        public string Token { get; init; }

        public static EntityIdentity From(EntityBrief entity) => new()
        {
            PersId = entity.PersId,
            IsFamil = entity.IsFamil,
            Token = entity.PersIdToken
        };

        public bool IsValid => PersId != 0 || !string.IsNullOrEmpty(Token);

        public bool Equals(EntityIdentity other)
        {
            if (IsFamil != other.IsFamil)
                return false;

            if (PersId != 0 && other.PersId != 0)
                return PersId == other.PersId;

            return !string.IsNullOrEmpty(Token) && string.Equals(Token, other.Token, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => obj is EntityIdentity other && Equals(other);

        public override int GetHashCode() => PersId != 0
            ? HashCode.Combine(PersId, IsFamil)
            : HashCode.Combine(Token, IsFamil);

        public static bool operator ==(EntityIdentity left, EntityIdentity right) => left.Equals(right);

        public static bool operator !=(EntityIdentity left, EntityIdentity right) => !left.Equals(right);
    }
}
