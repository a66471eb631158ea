/*
 * Returns the placeholder texture for an equipment slot index 0–11, or null when out of range or
 * when the file is missing, and caches each hit per slot.
 */
using Godot;

namespace BeldeVex.UI
{
    /// <summary>
    /// Placeholder slot art for slots 0–11: res://assets/ui/equipment/eq_{n}.jpg.
    /// Slot 11 reuses eq_10.
    /// </summary>
    public static class EquipmentSlotArt
    {
        private const string PathPattern = "res://assets/ui/equipment/eq_{0}.jpg";
        private static readonly Texture2D?[] _cache = new Texture2D?[12];

        public static Texture2D? GetPlaceholder(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= 12)
                return null;

            // The cache is indexed by slot, not art index, so slots 10 and 11 each keep their own
            // reference to eq_10.
            int artIndex = slotIndex == 11 ? 10 : slotIndex;
            // IsInstanceValid makes a freed cached texture load again instead of being returned.
            if (_cache[slotIndex] != null && GodotObject.IsInstanceValid(_cache[slotIndex]))
                return _cache[slotIndex];

            string path = string.Format(PathPattern, artIndex);
            // A missing file is not cached, so each later call for that slot checks again.
            if (!ResourceLoader.Exists(path))
                return null;

            var tex = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
            _cache[slotIndex] = tex;
            return tex;
        }
    }
}
