namespace BeldeVex.Items;

/// <summary>Отладочные опции подсказки.</summary>
public static class ItemHintOptions
{
    /// <summary>Показывать строку с #id и +модификатором.</summary>
    public static bool ShowIdAndModif { get; set; }
}
