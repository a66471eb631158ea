/*
 * Keeps item descriptions keyed by item id and modifier, loads them from a per-locale disk cache,
 * queues missing or stale ones for batched server requests, and writes changes back to disk in the
 * background. Lookups call RequestInfo, which fills the load queue; TryFlushRequests drains it at
 * most one batch at a time, and ReadFromServer stores each reply, raises InfoChanged and asks the
 * image service for the item's icon. Each change marks the catalog dirty, and PumpPersist saves it
 * once no change has arrived for the quiet period. Initialize must run before anything is saved,
 * because both save paths do nothing while the disk cache is null.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.Items;

/// <summary>Кеш описаний предметов по локали и очереди загрузки.</summary>
public sealed class ItemCatalog
{
	private const int MaxBatchSize = 10;
	private const int RequestTimeoutMs = 1000;
	/// <summary>
	/// Each change pushes the next save this far ahead, so a burst of replies ends in a single
	/// write.
	/// </summary>
	private const int PersistQuietMs = 2_000;

	private readonly Dictionary<(uint Id, int Modif), ItemInfo> _entries = new();
	private readonly ItemLoadQueue _queue = new();
	private ItemInfoDiskCache? _diskCache;
	private uint _lastInfoTime;
	private bool _sendPending;
	private uint _sendStartedTick;
	private int _updateDepth;
	private bool _persistDirty;
	private long _nextPersistMs;
	private readonly object _persistGate = new();
	private Task? _persistTask;
	private string? _persistError;
	/// <summary>
	/// Bumped by FlushPersistBlocking so that a background save which has not yet entered the lock
	/// skips its now outdated snapshot.
	/// </summary>
	private int _persistEpoch;

	public event Action<uint, int>? InfoChanged;

	public event Action<uint, int, uint>? ImageChanged;

	public void Initialize(string localeCode)
	{
		_diskCache = new ItemInfoDiskCache(localeCode);
		_entries.Clear();
		foreach (ItemInfo info in _diskCache.Load())
			_entries[info.Key] = info;
		_lastInfoTime = _diskCache.LastInfoTime;
	}

	public void Reset()
	{
		// Runs first so unsaved changes reach the old locale's cache before it is dropped.
		FlushPersistBlocking();
		_entries.Clear();
		_queue.CancelInFlight();
		_diskCache = null;
		_lastInfoTime = 0;
		_sendPending = false;
		DeferItemImages = false;
		_persistDirty = false;
		_persistTask = null;
	}

	public void SetLastInfoTime(uint lastTime)
	{
		// Zero and a repeat of the current time change nothing.
		if (lastTime == 0 || lastTime == _lastInfoTime)
			return;
		// Entries are marked stale only when a previous time existed; setting the first time after
		// Initialize or Reset leaves them as they are.
		bool hadPrev = _lastInfoTime != 0;
		_lastInfoTime = lastTime;
		if (hadPrev)
		{
			foreach (ItemInfo info in _entries.Values)
				info.OldInfo = true;
		}

		MarkPersistDirty();
	}

	/// <summary>Вернуть кешированное описание или заказать у сервера.</summary>
	public ItemInfo GetOrRequest(uint itemId, int modif = 0)
	{
		if (itemId == 0)
			return ItemInfo.Empty;
		if (ExclusiveGeludItems.IsUseGelud(itemId))
			return ItemInfo.Empty;

		if (_entries.TryGetValue((itemId, modif), out var info))
		{
			// A stale entry is still returned for display while a fresh copy is requested.
			if (info.OldInfo)
				RequestInfo(itemId, modif);
			return info;
		}

		RequestInfo(itemId, modif);
		return ItemInfo.Empty;
	}

	public bool TryGet(uint itemId, int modif, out ItemInfo info) =>
		_entries.TryGetValue((itemId, modif), out info!);

	/// <summary>Разобрать ответ сервера с описанием предмета.</summary>
	public void ReadFromServer(string[] buffer)
	{
		if (!ItemInfoReader.TryRead(buffer, out ItemInfo info))
			return;

		_entries[info.Key] = info;
		_queue.Remove(info.Id, info.ModifId);
		MarkPersistDirty();
		InfoChanged?.Invoke(info.Id, info.ModifId);

		uint newImage = info.ImageId;
		// While DeferItemImages is set, icons are not requested here; RequestImageForStack can
		// fetch them later.
		if (!DeferItemImages && newImage > 0)
			RequestImage(newImage, info.LastTime, info.Id, info.ModifId);

		// The reply frees the request slot only once the queue has nothing left in flight.
		if (!_queue.HasInFlight)
			_sendPending = false;
	}

	public void RequestInfo(uint itemId, int modif)
	{
		if (itemId == 0 || ExclusiveGeludItems.IsUseGelud(itemId))
			return;
		_queue.Enqueue(itemId, modif);
	}

	public void RequestImageForStack(ItemStack stack, int? priority = null)
	{
		if (stack.IsEmpty)
			return;
		// A custom image takes precedence over the item's own image, and is requested with last
		// time 0.
		if (stack.CustomImageId > 0)
		{
			RequestImage(
				stack.CustomImageId,
				lastTime: 0,
				itemId: stack.Id,
				modif: stack.Modif,
				priority: priority);
			return;
		}

		ItemInfo info = GetOrRequest(stack.Id, stack.Modif);
		if (info.IsEmpty || info.ImageId == 0)
			return;
		RequestImage(info.ImageId, info.LastTime, stack.Id, stack.Modif, priority);
	}

	public void RequestImagesForInventory(PlayerInventory inventory)
	{
		// The update depth makes TryFlushRequests wait, so the requests from every slot gather
		// before a batch is built.
		BeginUpdate();
		try
		{
			foreach (ItemStack stack in inventory.AllOccupiedSlots())
				RequestImageForStack(stack);
		}
		finally
		{
			EndUpdate();
		}
	}

	/// <summary>Отправить следующую пачку, если сеть свободна.</summary>
	public bool TryFlushRequests(Func<uint[], int[], bool> sendBatch, uint tick)
	{
		// Nothing is sent while a BeginUpdate is still open.
		if (_updateDepth > 0)
			return false;

		// Unsigned subtraction stays correct when the tick wraps; a batch started at tick 500
		// times out at tick 1500 and is cancelled.
		if (_sendPending && tick - _sendStartedTick >= RequestTimeoutMs)
		{
			_queue.CancelInFlight();
			_sendPending = false;
		}

		if (_sendPending || !_queue.HasUnsent)
			return false;
		if (!_queue.TryBuildBatch(MaxBatchSize, out uint[] ids, out int[] modifs))
			return false;
		if (!sendBatch(ids, modifs))
		{
			// A failed send cancels the batch and leaves the slot free, so a later call can try
			// again.
			_queue.CancelInFlight();
			return false;
		}

		_sendPending = true;
		_sendStartedTick = tick;
		return true;
	}

	public void OnBatchAccepted() => _sendPending = false;

	public void BeginUpdate() => _updateDepth++;

	public void EndUpdate()
	{
		// Extra EndUpdate calls keep the depth at zero instead of letting it go negative.
		if (_updateDepth > 0)
			_updateDepth--;
	}

	public bool IsGroupedItem(uint itemId, int modif)
	{
		if (!_entries.TryGetValue((itemId, modif), out ItemInfo? info))
			return false;
		// Only types 12 through 16 inclusive count; an unknown item is never grouped.
		return info.ItemType is >= 12 and <= 16;
	}

	public uint GetWeight(uint itemId, int modif)
	{
		if (!_entries.TryGetValue((itemId, modif), out ItemInfo? info))
			return 0;
		return info.Weight;
	}

	/// <summary>Отложить загрузку иконок.</summary>
	public bool DeferItemImages { get; set; }

	private void RequestImage(
		uint imageId,
		uint lastTime,
		uint itemId,
		int modif,
		int? priority = null)
	{
		if (!ImageService.TryGetInstance(out ImageService? images))
			return;
		images.RequestItem(
			imageId,
			lastTime,
			OnTextureLoaded,
			priority);

		// The callback keeps the item id, modifier and image id, and raises ImageChanged only for
		// a texture that actually loaded.
		void OnTextureLoaded(Texture2D? texture)
		{
			if (texture != null)
				ImageChanged?.Invoke(itemId, modif, imageId);
		}
	}

	/// <summary>Периодически пишет каталог на диск в фоновом потоке.</summary>
	public void PumpPersist()
	{
		// Errors from an earlier background save are surfaced on this thread.
		ReportPersistError();
		Task? running = _persistTask;
		if (running is { IsCompleted: false })
			return;
		_persistTask = null;
		if (!_persistDirty || _diskCache == null)
			return;
		if (Environment.TickCount64 < _nextPersistMs)
			return;
		StartBackgroundPersist();
	}

	/// <summary>Дождаться фоновой записи и записать каталог синхронно.</summary>
	public void FlushPersistBlocking()
	{
		Task? running;
		lock (_persistGate)
		{
			_persistEpoch++;
			running = _persistTask;
		}

		if (running is { IsCompleted: false })
		{
			try
			{
				// Waits at most three seconds, then saves anyway under the lock, which the
				// background save also holds while writing.
				running.Wait(TimeSpan.FromSeconds(3));
			}
			catch (Exception ex)
			{
				GD.PushWarning("ItemCatalog: ожидание записи каталога: " + ex.Message);
			}
		}

		lock (_persistGate)
		{
			_persistTask = null;
			ReportPersistError();
			if (_diskCache == null)
				return;
			string? writeError = _diskCache.TrySave(_entries.Values.ToList(), _lastInfoTime);
			_persistDirty = false;
			if (writeError != null)
				GD.PushWarning("ItemCatalog: не удалось записать каталог: " + writeError);
		}
	}

	private void MarkPersistDirty()
	{
		_persistDirty = true;
		_nextPersistMs = Environment.TickCount64 + PersistQuietMs;
	}

	private void StartBackgroundPersist()
	{
		int epoch;
		ItemInfoDiskCache? cache;
		List<ItemInfo> items;
		uint lastInfoTime;
		lock (_persistGate)
		{
			cache = _diskCache;
			if (cache == null)
				return;
			// The snapshot is taken under the lock, so the background thread never reads the live
			// dictionary.
			items = _entries.Values.ToList();
			lastInfoTime = _lastInfoTime;
			// Changes made after this snapshot set the flag again and lead to another save.
			_persistDirty = false;
			epoch = _persistEpoch;
		}

		_persistTask = Task.Run(() =>
		{
			lock (_persistGate)
			{
				if (epoch != _persistEpoch || cache == null)
					return;
				string? writeError = cache.TrySave(items, lastInfoTime);
				if (writeError != null)
					_persistError = writeError;
			}
		});
	}

	private void ReportPersistError()
	{
		string? error = _persistError;
		if (error == null)
			return;
		_persistError = null;
		GD.PushWarning("ItemCatalog: не удалось записать каталог: " + error);
	}
}
