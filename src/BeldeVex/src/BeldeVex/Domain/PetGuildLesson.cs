/*
 * Init-only set of a lesson's description, color value, experience and cost.
 */
namespace BeldeVex.Domain;

public sealed class PetGuildLesson
{
    public string Description { get; init; } = "";

    public int Color { get; init; }

    public long Exp { get; init; }

    public long Cost { get; init; }
}
