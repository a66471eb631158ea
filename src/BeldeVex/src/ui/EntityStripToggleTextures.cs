/*
 * Exposes the four toggle textures, each loaded from BasePath on first access and then kept in a
 * static field.
 */
using Godot;

namespace BeldeVex.UI
{
    /// <summary>
    /// OFF/ON toggle art for the entity strip, loaded lazily.
    /// </summary>
    public static class EntityStripToggleTextures
    {
        private const string BasePath = "res://assets/ui/entity_strip/";

        private static Texture2D? _offNormal;
        private static Texture2D? _offPressed;
        private static Texture2D? _onNormal;
        private static Texture2D? _onPressed;

        /// <summary>
        /// ??= loads again whenever the field is still null, so a load that returned null is
        /// retried on the next access.
        /// </summary>
        public static Texture2D OffNormal =>
            _offNormal ??= GD.Load<Texture2D>(BasePath + "off_normal.png");

        public static Texture2D OffPressed =>
            _offPressed ??= GD.Load<Texture2D>(BasePath + "off_pressed.png");

        public static Texture2D OnNormal =>
            _onNormal ??= GD.Load<Texture2D>(BasePath + "on_normal.png");

        public static Texture2D OnPressed =>
            _onPressed ??= GD.Load<Texture2D>(BasePath + "on_pressed.png");
    }
}
