// The stand-in of the client's web hosts (graphics-*.example, game-site-*.example, update-*.example) on 127.0.0.1,
// for runs and tests; the client goes to it when the environment variable BELDEVEX_HTTP_BASE holds its BaseUrl.
// It serves the login news page /index2.php (in the shape login_news_html_parser.cs reads) with one image, blank
// placeholder images under /media/<folder>/<id>.<ext> for the ids it knows (404 for others), and the client update:
// /client/manifest.json, /client/changes.<locale>.txt and the package /client/packages/<file> (a zip) whose SHA-256
// the manifest gives. Plain HttpListener; nothing else.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BeldeVex.Stubs;

/// <summary>
/// Serves fixed HTTP responses on a loopback port. The constructor uses the given port, or a free
/// one found by FreePort, starts an HttpListener and leaves AcceptLoop running; AcceptLoop hands
/// each request to its own task, and Handle writes whatever Route returns for the URL path, with
/// 404 for any path Route does not know. Images are generated as flat grey PNG or JPEG bytes. The
/// update zip is built once per UpdateVersion and cached, and the manifest hashes those same cached
/// bytes, so its SHA-256 matches what /client/packages/ serves for that version. Dispose closes the
/// listener, and AcceptLoop then returns.
/// </summary>
public sealed class WebServer : IDisposable
{
	public const string NewsImagePath = "/images/news/1.png";
	private static readonly string[] MediaFolders =
		["avatars", "images", "klans", "flowers", "achievements", "quests", "currency", "dolls", "affects", "items", "magic"];

	private readonly HttpListener _listener = new();
	private readonly ConcurrentDictionary<string, byte[]> _packages = new();

	public WebServer(int port = 0)
	{
		BaseUrl = $"http://127.0.0.1:{(port > 0 ? port : FreePort())}";
		_listener.Prefixes.Add(BaseUrl + "/");
		_listener.Start();
		_ = Task.Run(AcceptLoop);
	}

	/// <summary>The value for BELDEVEX_HTTP_BASE (no trailing slash).</summary>
	public string BaseUrl { get; }

	/// <summary>Image ids served in every /media/ folder.</summary>
	public HashSet<uint> ImageIds { get; } = [.. Enumerable.Range(1, 100).Select(i => (uint)i)];

	/// <summary>The version the manifest offers ("a.b.c.d").</summary>
	public string UpdateVersion { get; set; } = "5.0.0.7";

	public string PackageFileName => $"BeldeVex-{UpdateVersion}.zip";

	public byte[] Package => _packages.GetOrAdd(UpdateVersion, BuildPackage);

	public static void Main(string[] args)
	{
		using var server = new WebServer(args.Length > 0 ? int.Parse(args[0]) : 8080);
		Console.WriteLine($"BELDEVEX_HTTP_BASE={server.BaseUrl}  (Ctrl+C stops)");
		using var stop = new ManualResetEventSlim();
		Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
		stop.Wait();
	}

	public void Dispose() => _listener.Close();

	private async Task AcceptLoop()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext context;
			try { context = await _listener.GetContextAsync(); }
			catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
			_ = Task.Run(() => Handle(context));
		}
	}

	private void Handle(HttpListenerContext context)
	{
		string path = context.Request.Url!.AbsolutePath;
		(int status, string type, byte[] body) = Route(path);
		try
		{
			context.Response.StatusCode = status;
			context.Response.ContentType = type;
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body);
			context.Response.Close();
		}
		catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException) { }
	}

	private (int, string, byte[]) Route(string path)
	{
		const string Text = "text/plain; charset=utf-8";
		if (path == "/index2.php")
			return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(NewsPage()));
		if (path == NewsImagePath)
			return (200, "image/png", Blank(240, 120, ".png"));
		if (path == "/client/manifest.json")
			return (200, "application/json", Encoding.UTF8.GetBytes(Manifest()));
		if (path.StartsWith("/client/changes.", StringComparison.Ordinal) && path.EndsWith(".txt", StringComparison.Ordinal))
			return (200, Text, Encoding.UTF8.GetBytes($"Version {UpdateVersion}\nNew quests in the northern region\nFaster login\n"));
		if (path == "/client/packages/" + PackageFileName)
			return (200, "application/zip", Package);

		string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 3 && parts[0] == "media" && MediaFolders.Contains(parts[1]) &&
			uint.TryParse(Path.GetFileNameWithoutExtension(parts[2]), out uint id) && ImageIds.Contains(id))
		{
			// As the real hosts: items/<id>.gif holds JPEG bytes.
			string extension = Path.GetExtension(parts[2]) == ".png" ? ".png" : ".jpg";
			return (200, extension == ".png" ? "image/png" : "image/jpeg", Blank(64, 64, extension));
		}

		return (404, Text, Encoding.UTF8.GetBytes("not found"));
	}

	private string NewsPage() => $"""
		<html><head><title>BeldeVex</title><style>p {"{"} margin: 0 {"}"}</style></head>
		<body>
		<p><b>2025-03-01</b></p>
		<a href="/news/12"><p class="newsh">Spring update</p></a>
		<p>New quests are open in the <b>northern</b> region.</p>
		<p style="text-align: center"><img src="{BaseUrl}{NewsImagePath}" width="240"></p>
		<p><b>2025-02-10</b></p>
		<p class="newsh">Server maintenance</p>
		<p>The server restarts at 10:00.</p>
		</body></html>
		""";

	private string Manifest()
	{
		string entry = $$"""{ "file": "{{PackageFileName}}", "sha256": "{{Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant()}}" }""";
		return $$"""{ "version": "{{UpdateVersion}}", "packages": { "windows": {{entry}}, "linux": {{entry}} } }""";
	}

	private static byte[] BuildPackage(string version)
	{
		using var stream = new MemoryStream();
		using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
		{
			using (var writer = new StreamWriter(zip.CreateEntry("version.txt").Open()))
				writer.Write(version);
			using (var writer = new StreamWriter(zip.CreateEntry("data/readme.txt").Open()))
				writer.Write("BeldeVex client " + version);
		}
		return stream.ToArray();
	}

	private static byte[] Blank(int width, int height, string extension)
	{
		using var image = new Image<Rgba32>(width, height, new Rgba32(128, 128, 128, 255));
		using var stream = new MemoryStream();
		if (extension == ".png")
			image.SaveAsPng(stream);
		else
			image.SaveAsJpeg(stream);
		return stream.ToArray();
	}

	private static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}
}
