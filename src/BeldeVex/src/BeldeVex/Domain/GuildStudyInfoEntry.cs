/*
 * Lesson name and catalog description returned by ResolveGuildLessons.
 */
namespace BeldeVex.Domain;

public readonly struct GuildStudyInfoEntry
{
    public string Name { get; init; }

    public string Description { get; init; }
}
