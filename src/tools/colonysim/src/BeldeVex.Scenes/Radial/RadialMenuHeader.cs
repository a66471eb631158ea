using BeldeVex.UI;

namespace BeldeVex.Scenes.Radial;

/// <summary>Данные второй плашки по центру радиального меню.</summary>
public readonly struct RadialMenuHeader
{
    /// <summary>Крупный заголовок (например номер правила).</summary>
    public string Title { get; init; }

    /// <summary>Вторая строка под заголовком.</summary>
    public string Subtitle { get; init; }

    /// <summary>Фрагмент справки: поле <see cref="HintDocument.Plain"/> заменяет текст подзаголовка; списки — <see cref="HintDocument.Items"/> снизу.</summary>
    public HintDocument Card { get; init; }

    /// <summary>Если true — подзаголовок под полоской выбора подсказки, область колесика свободна для клика мимо.</summary>
    public bool ScrollableSubtitle { get; init; }

    public bool IsEmpty =>
        Card is null
        && string.IsNullOrWhiteSpace(Title)
        && string.IsNullOrWhiteSpace(Subtitle);

    public static string FormatLevels(int level, int religionLevel) =>
        $"[{level}/{religionLevel}]";
}
