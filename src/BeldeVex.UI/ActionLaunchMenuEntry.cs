/*
 * Init-only settings for one menu entry and what activating it does.
 */
using System;

namespace BeldeVex.UI;

public sealed class ActionLaunchMenuEntry
{
    public string PanelId { get; init; } = "";
    public string LocaleKey { get; init; } = "";
    /// <summary>
    /// The no-op default lets callers invoke it without a null check.
    /// </summary>
    public Action OnActivate { get; init; } = static () => { };
    public bool CloseMenuOnActivate { get; init; } = true;
}
