/*
 * Loads each stat-bar texture from one shared folder the first time its property is read, then
 * returns the copy kept in a static field.
 */
using Godot;

namespace BeldeVex.UI
{
    /// <summary>
    /// Centralized cache for the stat-bar textures.
    /// </summary>
    public static class StatBarTextures
    {
        private const string BasePath = "res://assets/ui/bars/";

        private static Texture2D _empty;
        private static Texture2D _hp;
        private static Texture2D _mp;
        private static Texture2D _exp;
        private static Texture2D _relig;

        /// <summary>
        /// `??=` calls Load only while the field is null, so a load that returns null is tried
        /// again on the next read.
        /// </summary>
        public static Texture2D Empty => _empty ??= Load("empty_bar.png");
        public static Texture2D Hp => _hp ??= Load("hp_bar.png");
        public static Texture2D Mp => _mp ??= Load("mp_bar.png");
        public static Texture2D Exp => _exp ??= Load("exp_bar.png");
        public static Texture2D Relig => _relig ??= Load("relig_bar.png");

        private static Texture2D Load(string fileName)
        {
            return GD.Load<Texture2D>(BasePath + fileName);
        }
    }
}
