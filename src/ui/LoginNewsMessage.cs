/*
 * Data model for login news: a document holds an ordered list of segments, and a text segment
 * carries BBCode, an optional centering flag and optional inline images with size and link.
 */
using System.Collections.Generic;

namespace BeldeVex.UI;

public sealed class LoginNewsDocument
{
    public List<LoginNewsSegment> Segments { get; init; } = [];
}

public abstract record LoginNewsSegment;

public sealed record LoginNewsTextSegment(string BbCode, bool Centered = false, IReadOnlyList<LoginNewsInlineImage>? InlineImages = null) : LoginNewsSegment;

public sealed record LoginNewsInlineImage(string Url, int Width, int Height, string LinkUrl);
