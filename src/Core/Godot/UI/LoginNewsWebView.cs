/*
 * Loads a news page over HTTP on a thread-pool task, parses it with LoginNewsHtmlParser and shows
 * the result as a scrolling column of text, headline and image blocks. LoadNewsAsync hands the
 * parsed document to the main thread through CallDeferred. StartApplyLoadedNews renders every
 * block at once with hidden image placeholders, then starts LoadNewsImagesAsync, which downloads
 * at most four images at a time into a disk cache. Finished downloads pass through a concurrent
 * queue to a main-thread queue that _Process drains one image per frame. Each Navigate bumps
 * _loadGeneration, and every stage drops results whose generation is no longer current.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using BeldeVex.Autoload;
using BeldeVex.Scenes;
using BeldeVex.Storage;
using Godot;
using InlineImg =
	System.Collections.Generic.IReadOnlyList<BeldeVex.UI.LoginNewsInlineImage>;

namespace BeldeVex.UI;

public partial class LoginNewsWebView : Control
{
	/// <summary>
	/// Subtracted from the control's width to get the text column and image panel width, with a
	/// floor of 200 in both places; for example, a width of 452 gives 400.
	/// </summary>
	private const int ContentWidthPadding = 52;
	private const int NewsMarginLeft = 16;
	private const int NewsMarginTop = 16;
	private const int NewsMarginRight = 8;
	private const int NewsMarginBottom = 16;
	private const int NewsBodyFontSize = 19;
	private const int NewsLineSeparation = 8;
	private const int NewsHeadlineFontSize = 18;
	private const int NewsDateFontSize = 16;
	private const float MobileLandscapeNewsScale = 1.5f;
	/// <summary>
	/// Initial count of the semaphore that limits how many image downloads of one load run at the
	/// same time.
	/// </summary>
	private const int NewsImageDownloadSlots = 4;
	/// <summary>
	/// Covers both the GET and the body read through a linked token, so the page gives up after 8
	/// seconds even though the shared client's own timeout is 25.
	/// </summary>
	private const int NewsPageTimeoutSeconds = 8;
	private const int NewsImageTimeoutSeconds = 8;
	private const int HeadlineDateGap = 16;
	private const int HeadlinePadX = 8;
	private const int HeadlinePadY = 3;
	private const string HeadlineRowName = "NewsHeadline";
	private const string HeadlineTitleName = "HeadlineTitle";
	private const string HeadlineDateName = "HeadlineDate";
	/// <summary>
	/// Unicode line separator, added as plain text for a [br] tag when a label is built item by
	/// item, instead of a Newline call.
	/// </summary>
	private const string InlineLineBreak = "\u2028";
	private const string NewsBlockTexturePath = "res://assets/ui/login/news_block.jpg";
	private const string NewsTitleTexturePath = "res://assets/ui/v6/login/news_header.png";
	/// <summary>
	/// BBCode icon that DecorateNewsLists puts before each list item; the trailing space keeps the
	/// icon apart from the item text.
	/// </summary>
	private const string DiamondBullet = "[img=20x20]res://assets/ui/v6/icons/icon_diamond.png[/img] ";

	/// <summary>
	/// These texture caches are static, so all instances share them; the Missing flags make the
	/// warning about an absent resource appear once per process, not once per call.
	/// </summary>
	private static Texture2D? _newsBlockLandscape;
	private static Texture2D? _newsBlockPortrait;
	private static bool _newsBlockMissing;
	private static Texture2D? _newsTitleTexture;
	private static StyleBoxTexture? _newsTitleStyle;
	private static bool _newsTitleMissing;

	/// <summary>
	/// Background picked for the current orientation; ApplyNewsBackground replaces it only when the
	/// orientation flips.
	/// </summary>
	private Texture2D? _newsBackgroundTexture;
	private bool _newsBackgroundPortrait;

	/// <summary>
	/// One client serves the page request and, through the image loader, every image request; its
	/// 25 second timeout is an outer bound, because each request also carries an 8 second linked
	/// token.
	/// </summary>
	private static HttpClient CreateHttpClient()
	{
		HttpClient client = new()
		{
			Timeout = TimeSpan.FromSeconds(25),
		};
		client.DefaultRequestHeaders.UserAgent.ParseAdd("BeldeVexClient/1.0");
		return client;
	}

	private static readonly HttpClient Http = CreateHttpClient();
	private static readonly Color HeadlineTextColor = new(0.15f, 0.09f, 0.04f, 1f);
	private static readonly Color HeadlineLinkHoverColor = new(0.28f, 0.16f, 0.06f, 1f);

	/// <summary>
	/// Shares the static client; ReleaseNewsLoad disposes the loader when the node is deleted.
	/// </summary>
	private readonly LoginNewsImageLoader _imageLoader = new(Http);

	private DragPanScroll? _scroll;
	private VBoxContainer? _contentBox;
	/// <summary>
	/// Stays empty until EnsureNewsCacheDirectory first runs; the empty value is how that method
	/// knows it still has work to do.
	/// </summary>
	private string _newsCacheDirectory = "";
	private string _pendingUrl = "";
	/// <summary>
	/// -1 means nothing has been rendered yet; OnNewsResized compares this value with the current
	/// content scale to decide whether to rebuild.
	/// </summary>
	private float _appliedContentScale = -1f;
	/// <summary>
	/// Written by the background load task and read on the main thread by StartApplyLoadedNews,
	/// which uses it only if the generation passed along still matches.
	/// </summary>
	private LoginNewsDocument? _pendingDocument;
	/// <summary>
	/// Incremented by each Navigate; async stages keep the value they started with and discard
	/// their work once it differs, so an older page or its images never reach the current view.
	/// </summary>
	private int _loadGeneration;

	public override void _Ready()
	{
		// Tree built here: margin container, then DragPanScroll, then the VBox that holds every
		// news block; the fade strip is added later as a direct child so it draws over the scroll
		// area.
		MarginContainer margin = new MarginContainer();
		margin.SetAnchorsPreset(LayoutPreset.FullRect);
		margin.AddThemeConstantOverride("margin_left", NewsMarginLeft);
		margin.AddThemeConstantOverride("margin_top", NewsMarginTop);
		margin.AddThemeConstantOverride("margin_right", NewsMarginRight);
		margin.AddThemeConstantOverride("margin_bottom", NewsMarginBottom);
		AddChild(margin);

		// Keeps scrolled content and the fade strip from drawing outside this control's rectangle.
		ClipContents = true;

		_scroll = new DragPanScroll
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			PanOverChildContent = true,
			FitParentWidth = true,
			ShowScrollbar = true,
			ScrollDeadzone = 10,
		};
		// An empty panel stylebox stops the scroll container from painting its own background
		// behind the news.
		_scroll.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
		margin.AddChild(_scroll);
		StyleNewsScrollbar();
		AddNewsFade();

		_contentBox = new VBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
		};
		_contentBox.AddThemeConstantOverride("separation", NewsLineSeparation);
		_scroll.AddChild(_contentBox);

		// Hooked up before any load, so width changes reflow labels and headline rows once content
		// exists.
		Resized += OnNewsResized;
		ApplyNewsBackground();

		// Processing stays off until TakePendingNewsImages queues decoded image jobs, because
		// _Process does nothing else.
		SetProcess(false);
	}

	/// <summary>
	/// Replaced on every Navigate after the previous source is cancelled, which stops that load's
	/// page request and image downloads.
	/// </summary>
	private CancellationTokenSource? _loadCts;

	/// <summary>
	/// Applies one image per frame to spread file loading and relayout over several frames, and
	/// turns itself off once the queue is empty. A failure in one image is logged and does not stop
	/// the images queued after it.
	/// </summary>
	public override void _Process(double delta)
	{
		if (_imageDecodeQueue.Count == 0)
		{
			SetProcess(false);
			return;
		}

		NewsImageDecodeJob job = _imageDecodeQueue.Dequeue();
		try
		{
			ApplyDecodedNewsImage(job);
		}
		catch (Exception ex)
		{
			GD.PushWarning($"LoginNewsWebView: картинка новости: {ex.Message}");
		}
	}

	public void NavigateToLocale(string locale)
	{
		// LoginNewsUrls maps the locale to the page address, and the normal navigation path takes
		// over from there.
		Navigate(LoginNewsUrls.GetNewsPageUrl(locale));
	}

	/// <summary>
	/// Must run on the main thread, because it clears the main-thread queue and rebuilds UI. Order
	/// matters: cancel the old load, bump the generation, empty both image queues, show the loading
	/// message, then start the background load.
	/// </summary>
	public void Navigate(string url)
	{
		_pendingUrl = url;
		_loadCts?.Cancel();
		_loadCts = new CancellationTokenSource();
		int generation = ++_loadGeneration;

		// Drains image jobs already handed off by the previous load; jobs still in flight carry
		// the old generation and are filtered later in TakePendingNewsImages.
		while (_pendingDecodes.TryDequeue(out _))
		{
		}

		_imageDecodeQueue.Clear();
		SetProcess(false);

		ShowLoading();
		EnsureNewsCacheDirectory();

		CancellationToken token = _loadCts.Token;
		// The page request and parsing run off the main thread; the task is discarded because
		// LoadNewsAsync handles its own failures and reports back through CallDeferred.
		_ = Task.Run(() => LoadNewsAsync(url, generation, token));
	}

	/// <summary>
	/// Resolves the cache directory once; later loads reuse the stored path, which
	/// StartApplyLoadedNews copies into each image download task.
	/// </summary>
	private void EnsureNewsCacheDirectory()
	{
		if (_newsCacheDirectory.Length > 0)
		{
			return;
		}

		LoginNewsImageLoader.EnsureCacheDirectory();
		_newsCacheDirectory = ClientDataPaths.Globalize("user://client/login/news_cache");
	}

	private void ShowLoading()
	{
		// With no rendered blocks, image jobs and scale rebuilds that arrive while loading have
		// nothing to apply to; the inline payloads are keyed by old block indices, so they are
		// cleared too.
		_renderedBlocks = null;
		_inlinePayloads.Clear();
		ClearContent();
		AppendMessageLabel(GameLocale.Tr("LOGIN_NEWS_LOADING"));
	}

	private void ClearContent()
	{
		foreach (Node child in _contentBox!.GetChildren())
		{
			// QueueFree removes the node at the end of the frame, so old blocks stay in the tree
			// until then.
			child.QueueFree();
		}
	}

	/// <summary>
	/// Used for the loading and error messages; its font size follows the same scale as body text.
	/// </summary>
	private void AppendMessageLabel(string text)
	{
		Label label = new()
		{
			Text = text,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		label.AddThemeColorOverride("font_color", new Color(0.65f, 0.68f, 0.72f));
		label.AddThemeFontSizeOverride("font_size", ScaledNewsFont());
		_contentBox!.AddChild(label);
	}

	/// <summary>
	/// Runs on the thread pool. The linked source ends the request when Navigate cancels this load
	/// or after 8 seconds. Each catch first checks whether this load is still current. A timeout
	/// leaves the outer token uncancelled, so it shows the error message. Any other exception also
	/// logs its message.
	/// </summary>
	private async Task LoadNewsAsync(string url, int generation, CancellationToken cancellationToken)
	{
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(TimeSpan.FromSeconds(NewsPageTimeoutSeconds));

		try
		{
			using HttpResponseMessage response = await Http.GetAsync(url, timeout.Token).ConfigureAwait(false);
			response.EnsureSuccessStatusCode();

			byte[] bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
			// Uses the charset from the Content-Type header when present and falls back to UTF-8.
			string html = DecodeHtml(bytes, response.Content.Headers.ContentType?.CharSet);
			// Keeps only the scheme, host and port of the page address plus a trailing slash,
			// dropping the path and query, and passes that to the parser as its base.
			string baseUrl = GetBaseUrl(url);
			LoginNewsDocument document = LoginNewsHtmlParser.Parse(html, baseUrl);
			// Checked again after the download and parse, since a newer Navigate may have started
			// while they ran.
			if (cancellationToken.IsCancellationRequested || generation != _loadGeneration)
			{
				return;
			}

			_pendingDocument = document;
			// Only the generation travels with the deferred call; the document waits in
			// _pendingDocument for the main thread to pick it up.
			CallDeferred(nameof(StartApplyLoadedNews), generation);
		}
		catch (OperationCanceledException)
		{
			if (cancellationToken.IsCancellationRequested || generation != _loadGeneration)
			{
				return;
			}

			CallDeferred(nameof(ApplyLoadError), generation);
		}
		catch (Exception ex)
		{
			if (cancellationToken.IsCancellationRequested || generation != _loadGeneration)
			{
				return;
			}

			CallDeferred(nameof(ReportNewsWarning), $"LoginNewsWebView: {ex.Message}");
			CallDeferred(nameof(ApplyLoadError), generation);
		}
	}

	/// <summary>
	/// A charset name that GetEncoding does not know raises ArgumentException, which is swallowed
	/// so the bytes fall through to UTF-8, the same as when no charset is given.
	/// </summary>
	private static string DecodeHtml(byte[] bytes, string? charset)
	{
		if (!string.IsNullOrWhiteSpace(charset))
		{
			try
			{
				return Encoding.GetEncoding(charset).GetString(bytes);
			}
			catch (ArgumentException)
			{
			}
		}

		return Encoding.UTF8.GetString(bytes);
	}

	private static string GetBaseUrl(string pageUrl)
	{
		// A relative or malformed address is returned unchanged as its own base.
		if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri? uri))
		{
			return pageUrl;
		}

		return uri.GetLeftPart(UriPartial.Authority) + "/";
	}

	/// <summary>
	/// Runs on the main thread. A document with no segments is shown as a load error. Otherwise,
	/// text and headlines appear at once, and image downloads start afterwards against the same
	/// block list that was rendered, so their indices line up.
	/// </summary>
	private void StartApplyLoadedNews(int generation)
	{
		if (_pendingDocument == null || generation != _loadGeneration || !IsInstanceValid(this))
		{
			return;
		}

		if (_pendingDocument.Segments.Count == 0)
		{
			ApplyLoadError(generation);
			return;
		}

		List<LoginNewsUiBlock> blocks = BuildBlocksWithoutImages(_pendingDocument);
		RenderNewsBlocks(blocks, generation);

		// Falls back to CancellationToken.None when the source has been released; the cache path
		// is copied so the background task does not read the field.
		CancellationToken token = _loadCts?.Token ?? CancellationToken.None;
		string cacheDirectory = _newsCacheDirectory;
		_ = Task.Run(() => LoadNewsImagesAsync(blocks, generation, cacheDirectory, token));
	}

	/// <summary>
	/// Maps segments to blocks in order but drops whitespace-only text, so block indices can differ
	/// from segment indices; segment types not matched here are skipped.
	/// </summary>
	private static List<LoginNewsUiBlock> BuildBlocksWithoutImages(LoginNewsDocument document)
	{
		List<LoginNewsUiBlock> blocks = new(document.Segments.Count);
		foreach (LoginNewsSegment segment in document.Segments)
		{
			switch (segment)
			{
				case LoginNewsTextSegment text:
					if (string.IsNullOrWhiteSpace(text.BbCode))
					{
						continue;
					}

					blocks.Add(new LoginNewsUiBlock
					{
						Kind = LoginNewsUiBlockKind.Text,
						BbCode = text.BbCode,
						Centered = text.Centered,
						InlineImages = text.InlineImages,
						InlineCaches = (text.InlineImages?.Count ?? 0) > 0
							? new LoginNewsImageCacheRef[text.InlineImages!.Count]
							: null,
					});
					break;

				case LoginNewsHeadlineSegment headline:
					blocks.Add(new LoginNewsUiBlock
					{
						Kind = LoginNewsUiBlockKind.Headline,
						BbCode = headline.TitleBbCode,
						Date = headline.Date,
					});
					break;

				case LoginNewsImageSegment image:
					blocks.Add(new LoginNewsUiBlock { Kind = LoginNewsUiBlockKind.Image, Image = image });
					break;
			}
		}

		return blocks;
	}

	/// <summary>
	/// Builds one fetch job per image address: block images get inline index -1, and inline images
	/// get their position in the block. For example, block 3 with two inline images yields jobs
	/// (3,0) and (3,1), while an image in block 5 yields (5,-1). Blank addresses are skipped.
	/// </summary>
	private async Task LoadNewsImagesAsync(
		List<LoginNewsUiBlock> blocks,
		int generation,
		string cacheDirectory,
		CancellationToken cancellationToken
	)
	{
		List<NewsImageFetchJob> jobs = new();
		for (int index = 0; index < blocks.Count; index++)
		{
			LoginNewsUiBlock block = blocks[index];
			// An image block with a blank address falls through to the inline check, which finds
			// nothing because image blocks carry no inline images.
			if (block.Kind == LoginNewsUiBlockKind.Image &&
				block.Image is { } image && !string.IsNullOrWhiteSpace(image.Url))
			{
				jobs.Add(new NewsImageFetchJob(index, -1, image.Url));
				continue;
			}

			if (block.InlineImages != null)
			{
				for (int i = 0; i < block.InlineImages.Count; i++)
				{
					string url = block.InlineImages[i].Url;
					if (!string.IsNullOrWhiteSpace(url))
					{
						jobs.Add(new NewsImageFetchJob(index, i, url));
					}
				}
			}
		}

		if (jobs.Count == 0)
		{
			return;
		}

		using SemaphoreSlim slots = new(NewsImageDownloadSlots);
		Task[] tasks = new Task[jobs.Count];
		for (int index = 0; index < jobs.Count; index++)
		{
			NewsImageFetchJob job = jobs[index];
			tasks[index] = DownloadNewsImageAsync(job, generation, cacheDirectory, slots, cancellationToken);
		}

		try
		{
			// Cancellation of the whole load surfaces here and is swallowed, since a newer load or
			// deletion caused it.
			await Task.WhenAll(tasks).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}
	}

	/// <summary>
	/// An inline index of -1 marks a standalone image block, not an image inside a text block.
	/// </summary>
	private readonly record struct NewsImageFetchJob(int BlockIndex, int InlineIndex, string Url);

	private async Task DownloadNewsImageAsync(
		NewsImageFetchJob job,
		int generation,
		string cacheDirectory,
		SemaphoreSlim slots,
		CancellationToken cancellationToken
	)
	{
		// If cancellation happens while waiting, this throws before the try, so the finally never
		// releases a slot that was never taken.
		await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Checked again after waiting for a slot, because the load may have been replaced
			// while this job was queued.
			if (generation != _loadGeneration || cancellationToken.IsCancellationRequested)
			{
				return;
			}

			using CancellationTokenSource imageTimeout =
				CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			// Each image gets its own 8 second limit, linked to the load's token.
			imageTimeout.CancelAfter(TimeSpan.FromSeconds(NewsImageTimeoutSeconds));

			LoginNewsImageCacheRef? cache;
			try
			{
				cache = await _imageLoader.EnsureCachedAsync(job.Url, cacheDirectory, imageTimeout.Token)
					.ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
			{
				CallDeferred(nameof(ReportNewsWarning), $"LoginNewsWebView: картинка не загрузилась: {job.Url}");
				return;
			}
			catch (Exception ex)
			{
				CallDeferred(nameof(ReportNewsWarning), $"LoginNewsWebView: {job.Url}: {ex.Message}");
				return;
			}

			// A null cache result means nothing to show; results from a replaced load are dropped
			// here before they reach the main thread.
			if (cache == null || generation != _loadGeneration || cancellationToken.IsCancellationRequested)
			{
				return;
			}

			NewsImageDecodeJob decodeJob = new()
			{
				Generation = generation,
				BlockIndex = job.BlockIndex,
				InlineIndex = job.InlineIndex,
				Cache = cache,
			};
			// Several download tasks enqueue from pool threads, hence the concurrent queue; there
			// is one deferred call per job, but the first call drains them all, so later calls may
			// find the queue empty.
			_pendingDecodes.Enqueue(decodeJob);
			CallDeferred(nameof(TakePendingNewsImages));
		}
		finally
		{
			slots.Release();
		}
	}

	/// <summary>
	/// Handoff from download threads to the main thread.
	/// </summary>
	private readonly ConcurrentQueue<NewsImageDecodeJob> _pendingDecodes = new();
	/// <summary>
	/// Touched only on the main thread and drained one job per frame by _Process.
	/// </summary>
	private readonly Queue<NewsImageDecodeJob> _imageDecodeQueue = new();

	/// <summary>
	/// Moves every handed-off job to the per-frame queue, dropping jobs from an older generation,
	/// and turns processing on if anything is left.
	/// </summary>
	private void TakePendingNewsImages()
	{
		if (!IsInstanceValid(this))
		{
			return;
		}

		while (_pendingDecodes.TryDequeue(out NewsImageDecodeJob job))
		{
			if (job.Generation == _loadGeneration)
			{
				_imageDecodeQueue.Enqueue(job);
			}
		}

		if (_imageDecodeQueue.Count > 0)
		{
			SetProcess(true);
		}
	}

	/// <summary>
	/// Carries one downloaded image from a pool thread to the main thread, with the generation it
	/// belongs to and where it goes in the rendered blocks.
	/// </summary>
	private readonly struct NewsImageDecodeJob
	{
		public int Generation { get; init; }
		public int BlockIndex { get; init; }
		public int InlineIndex { get; init; }
		public LoginNewsImageCacheRef Cache { get; init; }
	}

	/// <summary>
	/// Loads the cached file and places it in its block. A standalone image whose view is already
	/// visible is skipped. If the file cannot be loaded, the path is handed to DiscardCacheFile and
	/// nothing is shown.
	/// </summary>
	private void ApplyDecodedNewsImage(NewsImageDecodeJob job)
	{
		if (job.Generation != _loadGeneration || _renderedBlocks == null || !IsInstanceValid(this))
		{
			return;
		}

		if (job.BlockIndex < 0 || job.BlockIndex >= _renderedBlocks.Count)
		{
			return;
		}

		if (job.InlineIndex < 0 && _contentBox!.FindChild(
			    $"NewsImage_{job.BlockIndex}", true, false) is LoginNewsImageView { Visible: true })
		{
			return;
		}

		LoginNewsImagePayload? payload = LoginNewsImagePayload.LoadFromFile(
			job.Cache.GlobalPath, job.Cache.Extension);
		if (payload == null)
		{
			LoginNewsImageLoader.DiscardCacheFile(job.Cache.GlobalPath, _newsCacheDirectory);
			return;
		}

		LoginNewsUiBlock block = _renderedBlocks[job.BlockIndex];

		// For an inline image, records the cache entry in the block's shared array and keeps the
		// decoded payload in _inlinePayloads, so later label rebuilds reuse it without reading the
		// file again, then rebuilds the label.
		if (job.InlineIndex >= 0)
		{
			if (block.InlineCaches is not LoginNewsImageCacheRef[] caches ||
				job.InlineIndex >= caches.Length)
			{
				return;
			}

			caches[job.InlineIndex] = job.Cache;

			if (!_inlinePayloads.TryGetValue(job.BlockIndex, out LoginNewsImagePayload[]? payloads))
			{
				payloads = new LoginNewsImagePayload[caches.Length];
				_inlinePayloads[job.BlockIndex] = payloads;
			}

			if (job.InlineIndex < payloads.Length)
			{
				payloads[job.InlineIndex] = payload;
			}

			RefreshInlineNewsLabel(job.BlockIndex);
			return;
		}

		if (block.Image == null)
		{
			return;
		}

		// The struct is replaced with its Cache set, so a later RenderNewsBlocks call can show
		// this image right away from the cache.
		_renderedBlocks[job.BlockIndex] = block with { Cache = job.Cache };

		if (_contentBox!.FindChild($"NewsImage_{job.BlockIndex}", true, false) is not LoginNewsImageView imageView)
		{
			return;
		}

		// Same width formula as RenderNewsBlocks, using the control's current size.
		int panelWidth = Mathf.Max(200, (int)Size.X - ContentWidthPadding);
		ApplyImagePayload(imageView, block.Image, payload, panelWidth);
		imageView.Visible = true;
		// AppendImageBlock hides the wrapper while the image is missing, so it has to be shown
		// here as well as the view.
		if (imageView.GetParent() is CanvasItem wrapper)
		{
			wrapper.Visible = true;
		}
	}

	/// <summary>
	/// Rebuilds the whole label from the block's BbCode with every image that has a payload or
	/// cache so far; images still missing are simply left out of the output.
	/// </summary>
	private void RefreshInlineNewsLabel(int blockIndex)
	{
		if (_renderedBlocks == null || blockIndex < 0 || blockIndex >= _renderedBlocks.Count)
		{
			return;
		}

		LoginNewsUiBlock block = _renderedBlocks[blockIndex];
		if (block.InlineImages == null)
		{
			return;
		}

		if (_contentBox!.FindChild($"NewsText_{blockIndex}", true, false) is not RichTextLabel label)
		{
			return;
		}

		label.Clear();
		_inlinePayloads.TryGetValue(blockIndex, out LoginNewsImagePayload[]? payloads);
		FillInlineText(label, block.BbCode, block.InlineImages, block.InlineCaches, payloads, NewsContentScale());
	}

	/// <summary>
	/// Same list instance that was passed to LoadNewsImagesAsync; it is null while loading and
	/// before the first render.
	/// </summary>
	private List<LoginNewsUiBlock>? _renderedBlocks;
	/// <summary>
	/// Keyed by block index; each array has one slot per inline image of that block.
	/// </summary>
	private readonly Dictionary<int, LoginNewsImagePayload[]> _inlinePayloads = new();

	/// <summary>
	/// Serves both the first render and rebuilds after a scale change. Each block has its own try,
	/// so one failing block is logged and the rest still appear. Afterwards, the scroll returns to
	/// the top and widths are applied to the new children.
	/// </summary>
	private void RenderNewsBlocks(List<LoginNewsUiBlock> blocks, int generation)
	{
		if (generation != _loadGeneration || !IsInstanceValid(this))
		{
			return;
		}

		ClearContent();
		_renderedBlocks = blocks;
		_appliedContentScale = NewsContentScale();
		_contentBox!.AddThemeConstantOverride("separation", NewsLineSeparation);

		int panelWidth = Mathf.Max(200, (int)Size.X - ContentWidthPadding);

		for (int index = 0; index < blocks.Count; index++)
		{
			LoginNewsUiBlock block = blocks[index];
			try
			{
				switch (block.Kind)
				{
					case LoginNewsUiBlockKind.Text:
						AppendTextBlock(index, block.BbCode, block.Centered, block.InlineImages, block.InlineCaches);
						break;
					case LoginNewsUiBlockKind.Headline:
						AppendHeadlineBlock(block.BbCode, block.Date);
						break;
					case LoginNewsUiBlockKind.Image:
						if (block.Image != null)
						{
							AppendImageBlock(index, block.Image, block.Cache, panelWidth);
						}

						break;
				}
			}
			catch (Exception ex)
			{
				GD.PushWarning($"LoginNewsWebView: блок новости {index}: {ex.Message}");
			}
		}

		_scroll!.ScrollVertical = 0;
		// Zeroing the stored width forces ApplyTextColumnWidth past its unchanged-width check,
		// since the new children have no width set yet.
		_appliedTextWidth = 0;
		ApplyTextColumnWidth();
	}

	/// <summary>
	/// Removes the inline image markers, each a U+E000 character followed by digits and a U+E001
	/// character; text between markers stays, so "a", marker 2, "b" becomes "ab".
	/// </summary>
	private static string WithoutInlineMarkers(string bbcode)
	{
		return Regex.Replace(bbcode, "\uE000\\d+\uE001", "");
	}

	/// <summary>
	/// Three cases: with no inline images, the BbCode is used as label text with lists decorated;
	/// with inline images but nothing cached, the text is used with its markers stripped; once any
	/// cache entry exists, the label text stays empty and FillInlineText builds the content item by
	/// item.
	/// </summary>
	private void AppendTextBlock(
		int blockIndex,
		string bbcode,
		bool centered,
		InlineImg? inlineImages,
		IReadOnlyList<LoginNewsImageCacheRef>? inlineCaches
	)
	{
		bool hasInlineImages = inlineImages is { Count: > 0 };
		// A single non-null cache entry is enough to switch to the item-by-item path.
		bool hasInlineImageCache = false;
		if (hasInlineImages && inlineCaches != null)
		{
			for (int i = 0; i < inlineCaches.Count; i++)
			{
				if (inlineCaches[i] != null)
				{
					hasInlineImageCache = true;
					break;
				}
			}
		}

		RichTextLabel label = new()
		{
			BbcodeEnabled = true,
			FitContent = true,
			ScrollActive = false,
			SelectionEnabled = false,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left,
			CustomMaximumSize = new Vector2(TextColumnWidth(), -1),
			Text = hasInlineImages
				? (hasInlineImageCache ? "" : WithoutInlineMarkers(bbcode))
				: DecorateNewsLists(bbcode),
		};

		if (hasInlineImages)
		{
			// Only labels with inline images get a name, because RefreshInlineNewsLabel is the
			// only method that looks them up.
			label.Name = $"NewsText_{blockIndex}";
		}
		label.AddThemeColorOverride("default_color", LoginDesign.NewsBodyColor);
		label.AddThemeConstantOverride("line_separation", NewsLineSeparation);
		label.AddThemeColorOverride("font_link_color", new Color(0.55f, 0.78f, 1f));
		ApplyNewsLinkUnderline(label);
		ApplyNewsFontSize(label);
		label.MetaClicked += OnMetaClicked;

		if (hasInlineImages && hasInlineImageCache)
		{
			_inlinePayloads.TryGetValue(blockIndex, out LoginNewsImagePayload[]? payloads);
			FillInlineText(label, bbcode, inlineImages!, inlineCaches, payloads, NewsContentScale());
		}

		// Left-aligned labels fill the row; centered ones shrink to their content inside a
		// CenterContainer.
		if (!centered)
		{
			label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			_contentBox!.AddChild(label);
			return;
		}

		label.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
		CenterContainer wrapper = new()
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		wrapper.AddChild(label);
		_contentBox!.AddChild(wrapper);
	}

	/// <summary>
	/// Parses the BbCode by hand into RichTextLabel items. Backslash-escaped brackets become
	/// literal text, a newline calls Newline, a marker adds an image, and a known tag pushes or
	/// pops a style. Unknown tags and a '[' with no closing ']' stay as literal text. For example,
	/// "Hi [b]x[/b]" followed by marker 0 yields "Hi ", bold "x", then image 0.
	/// </summary>
	private static void FillInlineText(
		RichTextLabel label,
		string bbcode,
		InlineImg images,
		IReadOnlyList<LoginNewsImageCacheRef>? caches,
		LoginNewsImagePayload[]? ready,
		float contentScale
	)
	{
		LoginNewsImagePayload?[] payloads = new LoginNewsImagePayload?[images.Count];
		for (int i = 0; i < images.Count; i++)
		{
			// A decoded payload from _inlinePayloads takes priority; otherwise the image is loaded
			// from its cache file, and one with neither stays null and is skipped.
			if (ready != null && i < ready.Length && ready[i] != null)
			{
				payloads[i] = ready[i];
			}
			else if (caches != null && i < caches.Count && caches[i] is LoginNewsImageCacheRef cache)
			{
				payloads[i] = LoginNewsImagePayload.LoadFromFile(cache.GlobalPath, cache.Extension);
			}
		}

		StringBuilder run = new();
		int p = 0;
		while (p < bbcode.Length)
		{
			if (bbcode[p] == '\\' && p + 1 < bbcode.Length && (bbcode[p + 1] is '[' or ']'))
			{
				run.Append(bbcode[p + 1]);
				p += 2;
				continue;
			}

			if (bbcode[p] == '\n')
			{
				FlushInlineRun(label, run);
				label.Newline();
				p += 1;
				continue;
			}

			if (bbcode[p] == '\uE000')
			{
				FlushInlineRun(label, run);
				int close = bbcode.IndexOf('\uE001', p + 1);
				// An unterminated marker ends parsing, so any text after it is not shown.
				if (close < 0)
				{
					break;
				}

				// Non-numeric content between the marker characters is skipped without output.
				if (int.TryParse(bbcode[(p + 1)..close], out int index))
				{
					AppendInlineImage(label, images, payloads, index, contentScale);
				}

				p = close + 1;
				continue;
			}

			if (bbcode[p] != '[')
			{
				run.Append(bbcode[p]);
				p += 1;
				continue;
			}

			int end = bbcode.IndexOf(']', p + 1);
			if (end < 0)
			{
				run.Append(bbcode[p]);
				p += 1;
				continue;
			}

			FlushInlineRun(label, run);
			string tag = bbcode[(p + 1)..end];
			if (!ApplyInlineTag(label, tag))
			{
				// Unsupported tags are kept as visible text, exactly as written in the source.
				run.Append(bbcode[p..(end + 1)]);
			}

			p = end + 1;
		}

		FlushInlineRun(label, run);
	}

	/// <summary>
	/// Pending plain text is emitted before each push, pop, newline or image so the item order
	/// matches the source order.
	/// </summary>
	private static void FlushInlineRun(RichTextLabel label, StringBuilder text)
	{
		if (text.Length == 0)
		{
			return;
		}

		label.AddText(text.ToString());
		text.Clear();
	}

	/// <summary>
	/// Does nothing if the index is out of range or no texture exists. An animated payload shows
	/// the first frame of its "default" animation. Size uses the declared width and height when
	/// positive, else the texture size, times the scale, rounded, with a minimum of 1. Example:
	/// declared 0 by 40 with a 120 by 60 texture at scale 1 gives 120 by 40.
	/// </summary>
	private static void AppendInlineImage(
		RichTextLabel label,
		InlineImg images,
		LoginNewsImagePayload?[] payloads,
		int index,
		float contentScale
	)
	{
		if (index < 0 || index >= images.Count || index >= payloads.Length)
		{
			return;
		}

		LoginNewsImagePayload? payload = payloads[index];
		Texture2D? texture = payload?.StaticTexture;
		if (texture == null && payload?.AnimatedFrames != null)
		{
			texture = payload.AnimatedFrames.GetFrameTexture("default", 0);
		}

		if (texture == null)
		{
			return;
		}

		LoginNewsInlineImage image = images[index];
		string link = image.LinkUrl;
		bool hasLink = !string.IsNullOrEmpty(link);
		// A linked image is wrapped in a meta item so clicks reach OnMetaClicked; the Pop below
		// closes it.
		if (hasLink)
		{
			label.PushMeta(link);
		}

		float scale = contentScale > 0f ? contentScale : 1f;
		Vector2 source = texture.GetSize();
		float width = image.Width > 0 ? image.Width : source.X;
		float height = image.Height > 0 ? image.Height : source.Y;
		label.AddImage(
			texture,
			Mathf.Max(1, Mathf.RoundToInt(width * scale)),
			Mathf.Max(1, Mathf.RoundToInt(height * scale))
		);

		if (hasLink)
		{
			label.Pop();
		}
	}

	/// <summary>
	/// Tag names match case-insensitively. Every supported closing tag pops the innermost pushed
	/// item, whatever its name. The color value goes to Godot's Color string constructor, and url=
	/// pushes the text after '=' as meta; a bare url tag returns false and stays literal.
	/// </summary>
	private static bool ApplyInlineTag(RichTextLabel label, string tag)
	{
		if (tag.Equals("br", StringComparison.OrdinalIgnoreCase))
		{
			label.AddText(InlineLineBreak);
			return true;
		}

		if (tag.Equals("b", StringComparison.OrdinalIgnoreCase))
		{
			label.PushBold();
			return true;
		}

		if (tag.Equals("/b", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("/i", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("/u", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("/color", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("/url", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("/center", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("/ul", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("/ol", StringComparison.OrdinalIgnoreCase))
		{
			label.Pop();
			return true;
		}

		if (tag.Equals("i", StringComparison.OrdinalIgnoreCase))
		{
			label.PushItalics();
			return true;
		}

		if (tag.Equals("u", StringComparison.OrdinalIgnoreCase))
		{
			label.PushUnderline();
			return true;
		}

		if (tag.StartsWith("color=", StringComparison.OrdinalIgnoreCase))
		{
			label.PushColor(new Color(tag[6..]));
			return true;
		}

		if (tag.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
		{
			label.PushMeta(tag[4..]);
			return true;
		}

		if (tag.Equals("center", StringComparison.OrdinalIgnoreCase))
		{
			label.PushParagraph(HorizontalAlignment.Center);
			return true;
		}

		if (tag.Equals("ul", StringComparison.OrdinalIgnoreCase))
		{
			label.PushList(0, RichTextLabel.ListType.Dots, false);
			return true;
		}

		if (tag.Equals("ol", StringComparison.OrdinalIgnoreCase))
		{
			label.PushList(0, RichTextLabel.ListType.Numbers, false);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Builds a plate panel, shown only when the title texture exists, holding a named row with a
	/// wrapping, clickable title and a non-wrapping date pinned to the right. The title's first
	/// width cap of the column minus 120 is corrected later by LayoutHeadlineRow.
	/// </summary>
	private void AppendHeadlineBlock(string titleBbCode, string date)
	{
		PanelContainer wrapper = new()
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
			CustomMinimumSize = new Vector2(0, 32),
			MouseFilter = MouseFilterEnum.Ignore,
		};

		StyleBoxTexture? plate = NewsTitleStyle();
		if (plate != null)
		{
			// Sets margins on the shared static style; the values are fixed, so setting them again
			// for each headline changes nothing.
			ApplyHeadlinePlateMargins();
			wrapper.AddThemeStyleboxOverride("panel", plate);
		}

		HBoxContainer row = new()
		{
			Name = HeadlineRowName,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		row.AddThemeConstantOverride("separation", HeadlineDateGap);

		RichTextLabel title = new()
		{
			Name = HeadlineTitleName,
			BbcodeEnabled = true,
			FitContent = true,
			ScrollActive = false,
			SelectionEnabled = false,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
			CustomMaximumSize = new Vector2(Mathf.Max(80, TextColumnWidth() - 120), -1),
			Text = titleBbCode,
		};
		title.AddThemeColorOverride("default_color", LoginDesign.NewsHeadlineColor);
		title.AddThemeColorOverride("font_link_color", LoginDesign.NewsHeadlineColor);
		title.AddThemeColorOverride("font_hover_color", HeadlineLinkHoverColor);
		ApplyNewsLinkUnderline(title);
		ApplyNewsFont(title, LoginDesign.ScExtraBold, NewsHeadlineFontSize, LoginDesign.ScExtraBold);
		title.AddThemeColorOverride("font_outline_color", new Color(1f, 0.92f, 0.75f, 0.5f));
		title.AddThemeConstantOverride("outline_size", 1);
		title.MetaClicked += OnMetaClicked;

		RichTextLabel dateLabel = new()
		{
			Name = HeadlineDateName,
			BbcodeEnabled = false,
			FitContent = true,
			ScrollActive = false,
			SelectionEnabled = false,
			AutowrapMode = TextServer.AutowrapMode.Off,
			MouseFilter = MouseFilterEnum.Ignore,
			SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
			Text = date,
		};
		dateLabel.AddThemeColorOverride("default_color", LoginDesign.NewsHeadlineColor);
		// Uses 16, the same value as NewsDateFontSize, not scaled by the content scale.
		ApplyNewsFont(dateLabel, LoginDesign.SansBold, 16, LoginDesign.SansBold);

		row.AddChild(title);
		row.AddChild(dateLabel);
		wrapper.AddChild(row);
		_contentBox!.AddChild(wrapper);
	}

	/// <summary>
	/// Width of the text column: control width minus padding. Before the first layout the control
	/// may be narrower than the padding, so the scroll width is used instead, with a floor of 200
	/// either way. Example: a width of 100 gives 48, which becomes 200.
	/// </summary>
	private int TextColumnWidth()
	{
		float width = Size.X - ContentWidthPadding;
		if (width < 1f)
		{
			width = _scroll!.Size.X;
		}

		return Mathf.Max(200, (int)width);
	}

	/// <summary>
	/// If blocks are shown and the content scale has moved more than 0.02 since they were rendered,
	/// a full rebuild is deferred; otherwise only the widths are reapplied.
	/// </summary>
	private void OnNewsResized()
	{
		if (_renderedBlocks != null &&
			Mathf.Abs(NewsContentScale() - _appliedContentScale) > 0.02f)
		{
			CallDeferred(nameof(RebuildNewsForScale));
			return;
		}

		ApplyTextColumnWidth();
		QueueRedraw();
	}

	private void RebuildNewsForScale()
	{
		// Checked again because the size may have changed back before the deferred call ran.
		if (_renderedBlocks == null ||
			Mathf.Abs(NewsContentScale() - _appliedContentScale) <= 0.02f)
		{
			return;
		}

		RenderNewsBlocks(_renderedBlocks, _loadGeneration);
		QueueRedraw();
	}

	/// <summary>
	/// Every scale-dependent size goes through this method; it returns 1, so scaled sizes equal
	/// their base values.
	/// </summary>
	private float NewsContentScale()
	{
		return 1f;
	}

	private int ScaledNewsFont()
	{
		return Mathf.Max(1, Mathf.RoundToInt(NewsBodyFontSize * NewsContentScale()));
	}

	private static void ApplyNewsLinkUnderline(RichTextLabel label)
	{
		// Draws link underlines at full opacity.
		label.AddThemeConstantOverride("underline_alpha", 255);
	}

	private void ApplyNewsFontSize(RichTextLabel label)
	{
		ApplyNewsFont(label, LoginDesign.SansMedium, ScaledNewsFont(), LoginDesign.SansBold);
	}

	/// <summary>
	/// Gives every style the same size; bold and bold-italic use boldFont, and the other styles use
	/// font. All text gets a dark shadow offset one pixel down.
	/// </summary>
	private void ApplyNewsFont(RichTextLabel label, Font font, int size, Font boldFont)
	{
		label.AddThemeFontOverride("normal_font", font);
		label.AddThemeFontOverride("bold_font", boldFont);
		label.AddThemeFontOverride("italics_font", font);
		label.AddThemeFontOverride("bold_italics_font", boldFont);
		label.AddThemeFontSizeOverride("normal_font_size", size);
		label.AddThemeFontSizeOverride("bold_font_size", size);
		label.AddThemeFontSizeOverride("italics_font_size", size);
		label.AddThemeFontSizeOverride("bold_italics_font_size", size);
		label.AddThemeFontSizeOverride("mono_font_size", size);
		label.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.6f));
		label.AddThemeConstantOverride("shadow_offset_x", 0);
		label.AddThemeConstantOverride("shadow_offset_y", 1);
	}

	/// <summary>
	/// Replaces each [ul] or [ol] block with one diamond-prefixed line per non-blank item;
	/// "[ul]a\n\nb[/ul]" becomes the bullet icon with "a", a newline, then the bullet icon with "b"
	/// and a newline. Singleline lets the block span lines, and the lazy match stops at the first
	/// closing tag.
	/// </summary>
	private static string DecorateNewsLists(string bbcode)
	{
		return Regex.Replace(
			bbcode,
			@"\[(ul|ol)\](.*?)\[/\1\]",
			match =>
			{
				string[] lines = match.Groups[2].Value.Split('\n');
				StringBuilder decorated = new();
				foreach (string line in lines)
				{
					string item = line.Trim();
					if (item.Length == 0)
					{
						continue;
					}

					decorated.Append(DiamondBullet);
					decorated.Append(item);
					decorated.Append('\n');
				}

				return decorated.ToString();
			},
			RegexOptions.Singleline
		);
	}

	/// <summary>
	/// Styles the drag scroller's vertical bar with the login design's textures; hover and pressed
	/// share one grabber look.
	/// </summary>
	private void StyleNewsScrollbar()
	{
		VScrollBar bar = _scroll!.GetVScrollBar();
		bar.CustomMinimumSize = new Vector2(12, 0);
		StyleBoxTexture track = LoginDesign.ScrollStyle(LoginDesign.ScrollTrack);
		StyleBoxTexture grabber = LoginDesign.ScrollStyle(LoginDesign.ScrollThumb);
		StyleBoxTexture grabberHover = LoginDesign.ScrollStyle(LoginDesign.ScrollThumbPressed);
		bar.AddThemeStyleboxOverride("scroll", track);
		bar.AddThemeStyleboxOverride("grabber", grabber);
		bar.AddThemeStyleboxOverride("grabber_highlight", grabberHover);
		bar.AddThemeStyleboxOverride("grabber_pressed", grabberHover);
	}

	/// <summary>
	/// A 26-pixel strip on the bottom edge that fades from transparent to 92 percent dark. ZIndex 3
	/// draws it above the news, and ignoring the mouse lets drag-scrolling work beneath it.
	/// </summary>
	private void AddNewsFade()
	{
		Gradient fadeGradient = new();
		fadeGradient.SetColor(0, new Color(0.05f, 0.03f, 0.02f, 0f));
		fadeGradient.SetColor(1, new Color(0.05f, 0.03f, 0.02f, 0.92f));
		GradientTexture2D fadeTexture = new()
		{
			Gradient = fadeGradient,
			Width = 8,
			Height = 26,
			Fill = GradientTexture2D.FillEnum.Linear,
			FillFrom = new Vector2(0, 0),
			FillTo = new Vector2(0, 1),
		};
		TextureRect fade = new()
		{
			Texture = fadeTexture,
			MouseFilter = MouseFilterEnum.Ignore,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			ZIndex = 3,
		};
		fade.SetAnchorsPreset(LayoutPreset.BottomWide);
		fade.OffsetTop = -26;
		fade.OffsetBottom = 0;
		AddChild(fade);
	}

	public override void _Draw()
	{
	}

	/// <summary>
	/// Decides orientation from the viewport's visible rectangle; a width of 1 or less counts as
	/// landscape. It returns early when a texture is already chosen for the same orientation.
	/// </summary>
	private void ApplyNewsBackground()
	{
		Texture2D? source = NewsBlockLandscape();
		if (source == null)
		{
			return;
		}

		Viewport? viewport = GetViewport();
		Vector2 visible = viewport != null
			? viewport.GetVisibleRect().Size
			: Size;
		bool portrait = visible.X > 1f && LoginScreenLayout.IsPortraitLayout(visible);
		if (_newsBackgroundTexture != null && portrait == _newsBackgroundPortrait)
		{
			return;
		}

		if (portrait)
		{
			Texture2D? rotated = NewsBlockPortrait(source);
			if (_newsBlockPortrait == null)
			{
				return;
			}

			_newsBackgroundTexture = rotated;
		}
		else
		{
			_newsBackgroundTexture = source;
		}

		_newsBackgroundPortrait = portrait;

		QueueRedraw();
	}

	private static Texture2D? NewsBlockLandscape()
	{
		if (_newsBlockLandscape != null)
		{
			return _newsBlockLandscape;
		}

		if (!ResourceLoader.Exists(NewsBlockTexturePath))
		{
			if (!_newsBlockMissing)
			{
				_newsBlockMissing = true;
				GD.PushWarning($"LoginNewsWebView: нет {NewsBlockTexturePath}");
			}

			return null;
		}

		_newsBlockLandscape = GD.Load<Texture2D>(NewsBlockTexturePath);
		return _newsBlockLandscape;
	}

	/// <summary>
	/// Rotates the landscape image once and caches the result for all instances; if the image
	/// cannot be read, the unrotated source is returned and nothing is cached.
	/// </summary>
	private static Texture2D? NewsBlockPortrait(Texture2D source)
	{
		if (_newsBlockPortrait != null)
		{
			return _newsBlockPortrait;
		}

		Image? image = source.GetImage();
		if (image == null || image.IsEmpty())
		{
			return source;
		}

		image.Rotate90(ClockDirection.Clockwise);
		_newsBlockPortrait = ImageTexture.CreateFromImage(image);
		return _newsBlockPortrait;
	}

	private int _appliedTextWidth;

	/// <summary>
	/// Skips the work when the column width is unchanged. Otherwise it caps the content box at the
	/// column width and the scroll at the control width minus the side margins, then walks every
	/// block to update it.
	/// </summary>
	private void ApplyTextColumnWidth()
	{
		int columnWidth = TextColumnWidth();
		if (columnWidth == _appliedTextWidth)
		{
			return;
		}

		_appliedTextWidth = columnWidth;
		_contentBox!.CustomMaximumSize = new Vector2(columnWidth, -1);
		float scrollWidth = Size.X - NewsMarginLeft - NewsMarginRight;
		if (scrollWidth > 1f)
		{
			_scroll!.CustomMaximumSize = new Vector2(scrollWidth, -1);
		}
		ApplyTextColumnWidth(_contentBox!, columnWidth);
	}

	/// <summary>
	/// Recurses through the block tree; headline rows get their own layout and are not descended
	/// into.
	/// </summary>
	private static void ApplyTextColumnWidth(Node node, int width)
	{
		foreach (Node child in node.GetChildren())
		{
			if (child is HBoxContainer row && row.Name == HeadlineRowName)
			{
				LayoutHeadlineRow(row, width);
				continue;
			}

			if (child is RichTextLabel label)
			{
				label.CustomMaximumSize = new Vector2(width, -1);
			}

			ApplyTextColumnWidth(child, width);
		}
	}

	/// <summary>
	/// The date's width is measured from its content. Before layout it can read 0, so 108 is used
	/// instead. The title gets the rest: column minus date, gap and plate inset. Example: a 400
	/// column with a 90 date, gap 16 and plate inset 16 gives 278, never below 80.
	/// </summary>
	private static void LayoutHeadlineRow(HBoxContainer row, int columnWidth)
	{
		RichTextLabel? title = null;
		Control? date = null;
		foreach (Node child in row.GetChildren())
		{
			if (child is RichTextLabel label && label.Name == HeadlineTitleName)
			{
				title = label;
			}
			else if (child is Control control && control.Name == HeadlineDateName)
			{
				date = control;
			}
		}

		if (title == null)
		{
			return;
		}

		int dateWidth = 0;
		if (date is RichTextLabel dateLabel)
		{
			dateWidth = (int)Mathf.Ceil(Mathf.Max(
				dateLabel.GetCombinedMinimumSize().X,
				dateLabel.GetContentWidth()));
			if (dateWidth > 0)
			{
				dateLabel.CustomMinimumSize = new Vector2(dateWidth, 0);
			}
		}

		if (dateWidth < 1)
		{
			dateWidth = 108;
		}

		int plateInset = NewsTitleTexture() != null ? HeadlinePadX * 2 : 0;
		int titleWidth = columnWidth - dateWidth - HeadlineDateGap - plateInset;
		title.CustomMaximumSize = new Vector2(Mathf.Max(80, titleWidth), -1);
	}

	private static Texture2D? NewsTitleTexture()
	{
		if (_newsTitleTexture != null)
		{
			return _newsTitleTexture;
		}

		if (!ResourceLoader.Exists(NewsTitleTexturePath))
		{
			if (!_newsTitleMissing)
			{
				_newsTitleMissing = true;
				GD.PushWarning($"LoginNewsWebView: нет {NewsTitleTexturePath}");
			}

			return null;
		}

		_newsTitleTexture = GD.Load<Texture2D>(NewsTitleTexturePath);
		return _newsTitleTexture;
	}

	/// <summary>
	/// A single StyleBoxTexture shared by every headline plate, created on first use once the
	/// texture is found.
	/// </summary>
	private static StyleBoxTexture? NewsTitleStyle()
	{
		if (_newsTitleStyle != null)
		{
			return _newsTitleStyle;
		}

		Texture2D? texture = NewsTitleTexture();
		if (texture == null)
		{
			return null;
		}

		_newsTitleStyle = new StyleBoxTexture
		{
			Texture = texture,
			AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
			AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
		};
		return _newsTitleStyle;
	}

	private void ApplyHeadlinePlateMargins()
	{
		StyleBoxTexture? style = _newsTitleStyle;
		if (style == null)
		{
			return;
		}

		style.TextureMarginLeft = HeadlinePadX + 4;
		style.TextureMarginRight = HeadlinePadX + 4;
		style.TextureMarginTop = 0;
		style.TextureMarginBottom = 0;
		style.ContentMarginLeft = HeadlinePadX + 4;
		style.ContentMarginTop = HeadlinePadY + 3;
		style.ContentMarginRight = HeadlinePadX + 4;
		style.ContentMarginBottom = HeadlinePadY - 1;
		style.AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch;
	}

	/// <summary>
	/// The image view is named after its block index so ApplyDecodedNewsImage can find it. It
	/// starts hidden unless the block already has a cache entry, as on a rebuild. The wrapper
	/// follows the view's visibility, so images not yet loaded take no space.
	/// </summary>
	private void AppendImageBlock(
		int blockIndex,
		LoginNewsImageSegment image,
		LoginNewsImageCacheRef? cache,
		int panelWidth
	)
	{
		Control wrapper = image.Centered
			? new CenterContainer
			{
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				SizeFlagsVertical = SizeFlags.ShrinkBegin,
			}
			: new HBoxContainer
			{
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				SizeFlagsVertical = SizeFlags.ShrinkBegin,
			};

		LoginNewsImageView imageView = new()
		{
			Name = $"NewsImage_{blockIndex}",
			Visible = false,
		};

		if (cache != null)
		{
			LoginNewsImagePayload? payload = LoginNewsImagePayload.LoadFromFile(
				cache.GlobalPath,
				cache.Extension
			);
			if (payload != null)
			{
				ApplyImagePayload(imageView, image, payload, panelWidth);
				imageView.Visible = true;
			}
		}

		wrapper.AddChild(imageView);
		wrapper.Visible = imageView.Visible;
		_contentBox!.AddChild(wrapper);
	}

	/// <summary>
	/// Limits the image to its declared MaxWidth times the scale, capped by the panel width. With a
	/// 400 panel, MaxWidth 600 gives 400, MaxWidth 150 gives 150, and MaxWidth 0 gives 400.
	/// </summary>
	private void ApplyImagePayload(
		LoginNewsImageView view,
		LoginNewsImageSegment image,
		LoginNewsImagePayload payload,
		int panelWidth
	)
	{
		float scale = NewsContentScale();
		int cap = image.MaxWidth > 0 ? image.MaxWidth : panelWidth;
		int maxWidth = Mathf.Min(panelWidth, Mathf.Max(1, Mathf.CeilToInt(cap * scale)));
		view.Apply(payload, maxWidth, image.LinkUrl, scale);
		view.CustomMaximumSize = new Vector2(maxWidth, -1);
	}

	/// <summary>
	/// Deferred target for warnings raised on background threads, so they are pushed from the main
	/// thread.
	/// </summary>
	private void ReportNewsWarning(string message)
	{
		if (!IsInstanceValid(this) || string.IsNullOrEmpty(message))
		{
			return;
		}

		GD.PushWarning(message);
	}

	/// <summary>
	/// Ignores errors from a replaced load, so a stale failure cannot wipe out newer content.
	/// </summary>
	private void ApplyLoadError(int generation)
	{
		if (generation != _loadGeneration || !IsInstanceValid(this))
		{
			return;
		}

		ClearContent();
		AppendMessageLabel(GameLocale.Tr("LOGIN_NEWS_ERROR"));
	}

	/// <summary>
	/// Opens only absolute http or https addresses in the system browser; any other meta value is
	/// ignored.
	/// </summary>
	private void OnMetaClicked(Variant meta)
	{
		string target = meta.AsString();
		if (!string.IsNullOrEmpty(target) && IsWebLink(target))
		{
			OS.ShellOpen(target);
		}
	}

	private static bool IsWebLink(string target)
	{
		return Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) &&
			(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
	}

	public override void _Notification(int what)
	{
		base._Notification(what);
		// Releases the load on NotificationPredelete so background work stops before the node is
		// freed.
		if (what == NotificationPredelete)
		{
			ReleaseNewsLoad();
		}
	}

	/// <summary>
	/// Cancels and disposes the current load's token source and disposes the image loader; the
	/// static client is left alone because other instances share it.
	/// </summary>
	private void ReleaseNewsLoad()
	{
		_loadCts?.Cancel();
		_loadCts?.Dispose();
		_loadCts = null;
		_imageLoader.Dispose();
	}

	private enum LoginNewsUiBlockKind
	{
		Text,
		Image,
		Headline,
	}

	/// <summary>
	/// One renderable unit. Date is set only for headlines, and Image only for image blocks, whose
	/// Cache is filled once the download lands. InlineCaches is an array shared by every copy of
	/// the struct.
	/// </summary>
	private readonly struct LoginNewsUiBlock
	{
		public LoginNewsUiBlockKind Kind { get; init; }
		public string BbCode { get; init; }
		public string Date { get; init; }
		public bool Centered { get; init; }
		public IReadOnlyList<LoginNewsInlineImage>? InlineImages { get; init; }
		public IReadOnlyList<LoginNewsImageCacheRef>? InlineCaches { get; init; }
		public LoginNewsImageSegment? Image { get; init; }
		public LoginNewsImageCacheRef? Cache { get; init; }
	}
}
