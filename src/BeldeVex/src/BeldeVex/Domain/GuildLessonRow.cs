/*
 * Read-only row pairing a level number, its description and its state.
 */
namespace BeldeVex.Domain;

public readonly struct GuildLessonRow
{
    public int LevelNumber { get; init; }

    public string Description { get; init; }

    public GuildLevelRowState State { get; init; }
}
