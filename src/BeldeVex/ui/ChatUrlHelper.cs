using System;
using System.Text.RegularExpressions;
using Godot;

namespace BeldeVex.UI;

/// <summary>Поиск URL в тексте чата и открытие в браузере.</summary>
public static partial class ChatUrlHelper
{
	private const string TrailingPunctuation = ".,;:!?)";
	private const string HttpScheme = "http://";
	private const string HttpsScheme = "https://";

	/// <summary>
	/// A match runs until whitespace, an angle bracket or a square bracket, so trailing punctuation
	/// stays in the match until `NormalizeHref` trims it.
	/// </summary>
	[GeneratedRegex(@"(https?://[^\s<>\[\]]+|www\.[^\s<>\[\]]+)", RegexOptions.IgnoreCase)]
	private static partial Regex UrlPattern();

	public static MatchCollection FindUrls(string text) => UrlPattern().Matches(text);

	/// <summary>
	/// Находит markdown-ссылку <c>[LABEL](URL)</c>.
	/// Возвращает индекс начала токена, конец в <paramref name="end"/> и URL в <paramref name="href"/>.
	/// </summary>
	public static int FindMarkdownLinkIndex(string text, int from, out int end, out string href)
	{
		end = -1;
		href = "";

		if (from < 0 || from >= text.Length)
			return -1;

		for (int i = from; i < text.Length; i++)
		{
			if (text[i] != '[')
				continue;

			// A later `[` would search for `]` from further right, so if none is found here, no
			// later token can be complete.
			int bracket = text.IndexOf(']', i + 1);
			if (bracket < 0)
				return -1;

			if (bracket + 1 >= text.Length || text[bracket + 1] != '(')
				continue;

			int close = text.IndexOf(')', bracket + 2);
			if (close < 0)
				continue;

			href = text.Substring(bracket + 2, close - (bracket + 2));
			if (NormalizeHref(href).Length == 0)
				continue;

			end = close + 1;
			return i;
		}

		return -1;
	}

	public static string GetMarkdownLinkLabel(string token)
	{
		if (string.IsNullOrEmpty(token) || token[0] != '[')
			return token;

		int close = token.IndexOf(']');
		// An empty label, as in `[]`, leaves the token unchanged.
		if (close <= 1)
			return token;

		return token.Substring(1, close - 1);
	}

	public static string NormalizeHref(string raw)
	{
		string url = TrimTrailingPunctuation(raw.Trim());
		if (url.Length == 0)
			return "";

		if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
			return HttpsScheme + url;

		if (url.StartsWith(HttpScheme, StringComparison.OrdinalIgnoreCase)
			|| url.StartsWith(HttpsScheme, StringComparison.OrdinalIgnoreCase))
		{
			return url;
		}

		return "";
	}

	public static bool TryOpenInBrowser(string raw)
	{
		string url = NormalizeHref(raw);
		if (url.Length == 0)
			return false;

		Error err = OS.ShellOpen(url);
		if (err != Error.Ok)
			GD.PrintErr($"ChatUrlHelper: не удалось открыть ссылку ({err}): {url}");
		return err == Error.Ok;
	}

	private static string TrimTrailingPunctuation(string url)
	{
		int end = url.Length;
		while (end > 0 && TrailingPunctuation.IndexOf(url[end - 1]) >= 0)
			end--;
		return end == url.Length ? url : url[..end];
	}
}
