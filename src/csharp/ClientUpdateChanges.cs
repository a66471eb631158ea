using System;
using System.Collections.Generic;

namespace BeldeVex.Update;

/// <summary>
/// Optional remote changelog payload from an already-verified <see cref="ClientUpdatePackage"/>.
/// No shell, registry, or executable side effects; callers must verify the package hash first.
/// </summary>
public sealed class ClientUpdateChangeList
{
	public string VersionTitle { get; }
	public IReadOnlyList<string> Items { get; }

	public ClientUpdateChangeList(string versionTitle, IReadOnlyList<string> items)
	{
		VersionTitle = versionTitle;
		Items = items;
	}

	/// <summary>
	/// Parses plain text: first non-empty trimmed line is version/title, remainder are bullets.
	/// Returns null for empty or non-text payloads (e.g. HTML).
	/// </summary>
	public static ClientUpdateChangeList TryParse(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;

		string normalized = text.Trim().Replace("\r\n", "\n").Replace('\r', '\n');
		if (normalized.Length == 0 || normalized[0] == '<' || normalized.IndexOf('\0') >= 0)
			return null;

		string title = null;
		var bullets = new List<string>();
		foreach (string line in normalized.Split('\n'))
		{
			string trimmed = line.Trim();
			if (trimmed.Length == 0)
				continue;
			if (title == null)
			{
				title = trimmed;
				continue;
			}
			bullets.Add(trimmed);
		}

		if (title == null)
			return null;

		return new ClientUpdateChangeList(title, bullets);
	}

	/// <summary>Builds Godot RichTextLabel BBCode from verified remote text (escaped).</summary>
	public string ToBbCode()
	{
		var sb = new System.Text.StringBuilder();
		sb.Append("[b]");
		sb.Append(EscapeBbCode(VersionTitle));
		sb.Append("[/b]");

		if (Items.Count == 0)
			return sb.ToString();

		sb.Append("\n[ul]\n");
		foreach (string item in Items)
		{
			sb.Append(EscapeBbCode(item));
			sb.Append('\n');
		}
		sb.Append("[/ul]");
		return sb.ToString();
	}

	private static string EscapeBbCode(string text)
	{
		return text.Replace("[", "\\[").Replace("]", "\\]");
	}
}
