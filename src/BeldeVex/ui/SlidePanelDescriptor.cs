using Godot;

namespace BeldeVex.UI;

/// <summary>Describes how to create and size a slide panel's content.</summary>
public sealed class SlidePanelDescriptor
{
    public required string Id { get; init; }
    public required SlidePanelSize Size { get; init; }
    public required string TitleLocaleKey { get; init; }

    /// <summary>Delegate content factory (preferred for new C# panels).</summary>
    public System.Func<Control> CreateContent { get; init; }

    /// <summary>Scene path used when <see cref="CreateContent" /> is not set.</summary>
    public string ContentScenePath { get; init; }

    public Control InstantiateContent()
    {
        if (CreateContent != null)
        {
            return CreateContent();
        }

        if (!string.IsNullOrEmpty(ContentScenePath))
        {
            return GD.Load<PackedScene>(ContentScenePath).Instantiate<Control>();
        }

        throw new System.InvalidOperationException($"Slide panel '{Id}' has no content source.");
    }
}
