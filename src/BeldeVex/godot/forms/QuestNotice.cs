/*
 * Quest notice data: heading, text, and whether to show the completion button.
 */
namespace BeldeVex.Domain;

public readonly struct QuestNotice
{
    public string Heading { get; init; }
    public string Text { get; init; }
    public bool CompleteButton { get; init; }
}
