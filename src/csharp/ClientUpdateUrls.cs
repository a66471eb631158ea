using System;

namespace BeldeVex.Update;

/// <summary>
/// Update host per locale (ru → update-ru, others → update-eu, as the graphics hosts).
/// <c>BELDEVEX_HTTP_BASE</c> (e.g. <c>http://127.0.0.1:8080</c>) replaces the <c>https://host</c> part.
/// </summary>
public static class ClientUpdateUrls
{
	public static string Manifest(string locale) => Root(locale) + "manifest.json";

	/// <summary>Plain-text change list in the locale's language.</summary>
	public static string ChangeList(string locale) => Root(locale) + "changes." + LocaleSuffix(locale) + ".txt";

	public static string Package(string locale, string fileName) => Root(locale) + "packages/" + Uri.EscapeDataString(fileName);

	private static string Root(string locale) =>
		(Environment.GetEnvironmentVariable("BELDEVEX_HTTP_BASE") is { Length: > 0 } local
			? local
			: locale == "ru" ? "https://update-ru.example" : "https://update-eu.example") + "/client/";

	private static string LocaleSuffix(string locale) => locale switch
	{
		"en" => "en",
		"uk" => "uk",
		_ => "ru",
	};
}
