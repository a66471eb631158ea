/*
 * Holds the state of a guild lesson screen: a guild tree keyed by id, the guilds visible for the
 * current location type, and the lesson rows, costs and advisor pick for the selected guild. The
 * tree is first built from GuildCatalog.BaseEntries with localized names. Server string buffers
 * (guild lists, per-guild info, level info, pet guild info) then fill in progress and costs. Each
 * reader updates fields and, while the screen is open, rebuilds the visible list, the info lines
 * or the selection rows. Most mutators end by raising Changed so a view can redraw. SelectGuild
 * raises DetailsRequested when a known guild still lacks details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BeldeVex.Domain;

public sealed class GuildTreeState
{
    /// <summary>
    /// Entries are added by GetOrCreate from the catalog and from server buffers, and are removed
    /// only by ResetCatalog.
    /// </summary>
    private readonly Dictionary<uint, GuildInfo> _guilds = [];
    /// <summary>
    /// Keeps catalog order, with clone guilds appended after the guilds of the shown type.
    /// </summary>
    private readonly List<uint> _visibleGuildIds = [];
    private readonly List<PetGuildLesson> _petLessons = [];
    private string _petGuildTitle = "";
    private bool _selectAdvisor = true;
    private string _resetCost = "";
    private string _resetNextCost = "";

    private bool _isOpen;
    private GuildType _showType;
    private int _playerLevel;
    private int _petLessonStart;
    private int _petCombatLevel;
    /// <summary>
    /// Sum of Knows over the visible guilds, recomputed by RebuildVisibleGuilds.
    /// </summary>
    private int _knownLevels;
    private int _selectedGuildId;
    private int _recommendedGuildId;
    private bool _waitForServer;
    private bool _downgradeWarningAccepted;
    /// <summary>
    /// Counts the Available rows produced by the last RefreshSelection.
    /// </summary>
    private int _upgradeableLessonCount;
    private int _lessonsAvailable;
    /// <summary>
    /// Lessons the player can take without gold, clamped to zero or more.
    /// </summary>
    private int _freeLessonsAvailable;
    /// <summary>
    /// How many of the pending lessons the player's gold covers, computed cumulatively in
    /// ReadLevelInfo.
    /// </summary>
    private int _goldLessonsAvailable;
    private long _goldPerLesson;
    private long _goldForAllLessons;
    private bool _structureInitialized;
    public event Action? Changed;
    public event Action<uint>? DetailsRequested;
    public IReadOnlyList<string> InfoLines { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<GuildLessonRow> LessonRows { get; private set; } = Array.Empty<GuildLessonRow>();
    public bool IsOpen => _isOpen;
    public GuildType ShowType => _showType;
    public int PlayerLevel => _playerLevel;
    public int KnownLevels => _knownLevels;
    public int SelectedGuildId => _selectedGuildId;
    public int RecommendedGuildId => _recommendedGuildId;

    public string RecommendedGuildName => TryGetGuild((uint)_recommendedGuildId)?.Name ?? "";

    public bool WaitForServer => _waitForServer;
    public bool DowngradeWarningAccepted => _downgradeWarningAccepted;
    public int UpgradeableLessonCount => _upgradeableLessonCount;
    public bool ShowUpgradeGoldCost { get; private set; }
    public long SelectedUpgradeGoldCost { get; private set; }
    /// <summary>
    /// Only Warrior and Clones screens offer downgrading; CanDowngradeSelected adds per-guild
    /// checks on top of this.
    /// </summary>
    public bool ShowDowngradeButton => _showType is GuildType.Warrior or GuildType.Clones;
    /// <summary>
    /// The reset button appears only when ApplyResetCosts stored a non-empty cost.
    /// </summary>
    public bool ShowResetButton => !string.IsNullOrEmpty(_resetCost);
    public string ResetCostText => string.IsNullOrEmpty(_resetCost)
        ? ""
        : BeldeVex.Autoload.GameLocale.TrFormat("GUILD_RESET_COST", _resetCost);
    public string ResetNextCost => _resetNextCost;

    public IReadOnlyList<uint> VisibleGuildIds => _visibleGuildIds;
    public IReadOnlyList<PetGuildLesson> PetLessons => _petLessons;
    public int PetLessonStart => _petLessonStart;

    /// <summary>
    /// On the pet screen the title from the pet info buffer wins when it is non-blank; otherwise
    /// the selected guild's name is used, and an unknown id gives an empty string.
    /// </summary>
    public string SelectedGuildName =>
        (_showType == GuildType.Pet && !string.IsNullOrWhiteSpace(_petGuildTitle)
            ? _petGuildTitle
            : TryGetGuild((uint)_selectedGuildId)?.Name) ?? "";

    public bool CanDowngradeSelected { get; private set; }

    public void Initialize(string locale)
    {
        EnsureStructure();
        ApplyLocalizedNames(locale);
    }

    public void OnLocaleChanged(string locale)
    {
        // Both catalogs are cleared first so GetNames returns lists for the new locale rather than
        // cached ones.
        GuildNameCatalog.ClearCache();
        GuildStudyInfoCatalog.ClearCache();
        ApplyLocalizedNames(locale);

        if (_isOpen)
        {
            // Known levels are kept, because only names changed and the Knows values are still
            // valid.
            RebuildVisibleGuilds(clearKnownLevels: false);
        }

        RaiseChanged();
    }

    public void ResetCatalog()
    {
        // Clearing the flag and the stored locale makes the next EnsureCatalog rebuild the tree
        // and re-apply names.
        _guilds.Clear();
        _structureInitialized = false;
        _namesLocale = "";
    }

    private void EnsureStructure()
    {
        if (_structureInitialized)
            return;

        GuildBaseEntry[] baseEntries = GuildCatalog.BaseEntries;
        for (int i = 0; i < baseEntries.Length; i++)
        {
            GuildBaseEntry entry = baseEntries[i];
            // A parent can be created here before its own entry is reached; its type and index are
            // filled in when the loop gets to it.
            GuildInfo info = GetOrCreate(entry.Id);
            info.GuildType = entry.Type;
            info.CatalogIndex = i;
            info.Parent = entry.ParentId != 0 ? GetOrCreate(entry.ParentId) : null;
        }

        _structureInitialized = true;
    }

    private void EnsureCatalog(string locale)
    {
        EnsureStructure();

        // Names are re-applied only when the locale differs, so repeated opens in the same locale
        // cost nothing.
        if (_namesLocale != locale)
        {
            ApplyLocalizedNames(locale);
        }
    }

    private void ApplyLocalizedNames(string locale)
    {
        IReadOnlyList<string> names = GuildNameCatalog.GetNames(locale);
        foreach (GuildBaseEntry entry in GuildCatalog.BaseEntries)
        {
            GuildInfo info = GetOrCreate(entry.Id);
            // Entries whose NameIndex is outside the list keep their current name, including one
            // set by a server guild list.
            if (entry.NameIndex >= 0 && entry.NameIndex < names.Count)
            {
                info.SetName(names[entry.NameIndex]);
            }
        }

        _namesLocale = locale;
    }

    private static string ResolveLocale() =>
        BeldeVex.Autoload.GameLocale.Instance?.CurrentLocale
        ?? BeldeVex.Autoload.GameLocale.ResolveDefaultLocale();

    public void Close()
    {
        if (!_isOpen)
            return;

        // Close does nothing when already closed; otherwise it clears the pending-server flag, the
        // downgrade warning and pet data before notifying.
        CancelPendingAction();
        _isOpen = false;
        ResetVisitState();
        ClearPetGuild();
        RaiseChanged();
    }

    public void OpenForLocation(int locType, int locationId)
    {
        EnsureCatalog(ResolveLocale());

        // An unsupported location type returns early, leaving every field unchanged and raising no
        // event.
        GuildType? showType = ResolveShowType(locType);
        if (showType == null)
        {
            return;
        }

        _isOpen = true;
        ResetVisitState();
        ClearPetGuild();
        _showType = showType.Value;
        // Both branches give zero, so the level stays zero until BindPlayerLevels supplies the
        // real one.
        _playerLevel = _showType == GuildType.Religion ? 0 : 0;
        _selectAdvisor = _showType == GuildType.Warrior;
        // Known levels are cleared here because a new visit starts, unlike the rebuilds triggered
        // by incoming data.
        RebuildVisibleGuilds(clearKnownLevels: true);

        uint rootId = GetDefaultRootGuildId();
        if (rootId != 0)
        {
            // SelectGuild raises Changed itself, so the else branch only covers the case with
            // nothing to select.
            SelectGuild(rootId);
        }
        else
        {
            RaiseChanged();
        }
    }

    /// <summary>İlk seçime konacak kök bilgi.</summary>
    public uint GetDefaultRootGuildId()
    {
        // Prefers the first top-level catalog entry of the shown type that is visible, skipping
        // clone entries the catalog hides; if none matches, the first visible id or 0 is returned.
        foreach (GuildBaseEntry entry in GuildCatalog.BaseEntries)
        {
            if (entry.Type != _showType || entry.ParentId != 0)
            {
                continue;
            }

            if (entry.Type == GuildType.Clones && !GuildCatalog.IsVisibleCloneGuild(entry.Id))
            {
                continue;
            }

            if (_visibleGuildIds.Contains(entry.Id))
            {
                return entry.Id;
            }
        }

        return _visibleGuildIds.Count > 0 ? _visibleGuildIds[0] : 0;
    }

    private static GuildType? ResolveShowType(int locType)
    {
        switch (locType)
        {
            case 2:
                return GuildType.Warrior;
            case 3:
                return GuildType.Warrior;
            case 20:
                return GuildType.Religion;
            case 21:
            case 27:
            case 28:
                return GuildType.Religion;
            case 30:
                return GuildType.Pet;
            default:
                return null;
        }
    }

    /// <summary>
    /// Shares ResolveShowType with OpenForLocation, so any type accepted here opens a screen there.
    /// </summary>
    public static bool SupportsLocation(int locType) => ResolveShowType(locType).HasValue;

    public void SetPetGuildProgress(int lessonStart, int petCombatLevel)
    {
        // Negative inputs are clamped to zero, and a zero lesson start later marks every pet row
        // as locked.
        _petLessonStart = Math.Max(0, lessonStart);
        _petCombatLevel = Math.Max(0, petCombatLevel);
    }

    public void BindPlayerLevels(int combatLevel, int religionLevel)
    {
        // The pet branch reads _petCombatLevel, so SetPetGuildProgress must run before this for
        // the pet screen to show the right level.
        _playerLevel = _showType switch
        {
            GuildType.Religion => religionLevel,
            GuildType.Pet => _petCombatLevel,
            _ => combatLevel
        };
    }

    public void RefreshSelectedLessons()
    {
        // With no selection, LessonRows and the selection flags keep their previous values.
        if (_selectedGuildId > 0)
        {
            RefreshSelection();
        }
    }

    public void AcceptDowngradeWarning()
    {
        _downgradeWarningAccepted = true;
    }

    private void ResetVisitState()
    {
        _downgradeWarningAccepted = false;
    }

    public void CancelPendingAction()
    {
        _waitForServer = false;
        RaiseChanged();
    }

    public bool TryApplyLegacyInfo(string[] buffer, int locType)
    {
        // CancelPendingAction already raises Changed, so listeners get one event here and another
        // on success.
        CancelPendingAction();
        _waitForServer = false;

        if (locType == 30)
        {
            return ApplyPetGuildInfo(buffer);
        }

        // The guild id sits at index 64, so shorter buffers are rejected before parsing.
        if (buffer.Length < 65)
            return false;

        if (!uint.TryParse(buffer[64], out uint id) || id == 0)
        {
            return false;
        }

        // Info for an id that is not yet in the tree is dropped rather than creating a new guild.
        if (!_guilds.TryGetValue(id, out GuildInfo? guild))
            return false;

        guild.SetLegacyInfo(buffer);
        ApplyResetCosts(buffer, locType);

        // Rows are rebuilt only when the updated guild is the selected one.
        if (_selectedGuildId == (int)id)
            RefreshSelection();

        // Called without a race, so the recommendation is reset to 0.
        ComputeAdvisor();
        RaiseChanged();
        return true;
    }

    private bool ApplyPetGuildInfo(string[] buffer)
    {
        _petLessons.Clear();
        // Fifteen lessons of four fields starting at index 1 occupy indices 1 to 60, hence the
        // minimum length of 61.
        if (buffer.Length < 61)
        {
            return false;
        }

        for (int lesson = 0; lesson < 15; lesson++)
        {
            // Lesson n reads color, description, exp and cost from 1+4n to 4+4n; lesson 2, for
            // example, uses indices 9 to 12.
            int index = 1 + lesson * 4;
            if (index + 3 >= buffer.Length)
            {
                break;
            }

            _petLessons.Add(new PetGuildLesson
            {
                Color = ParseInt(buffer[index]),
                Description = buffer[index + 1].Trim(),
                Exp = ParseLong(buffer[index + 2]),
                Cost = ParseLong(buffer[index + 3]),
            });
        }

        if (_petLessons.Count == 0)
        {
            return false;
        }

        // Index 63 is used when present and non-blank; otherwise index 61, or an empty title for a
        // short buffer.
        _petGuildTitle = buffer.Length > 63 && !string.IsNullOrWhiteSpace(buffer[63])
            ? buffer[63]
            : buffer.Length > 61 ? buffer[61] : "";

        if (_isOpen && _showType == GuildType.Pet)
        {
            BuildInfoLines();
        }

        RaiseChanged();
        return true;
    }

    private void ClearPetGuild()
    {
        _petLessons.Clear();
        _petGuildTitle = "";
    }

    public void ReadWarriorList(string[] buffer) => ReadGuildList(buffer);

    public void ReadReligionList(string[] buffer) => ReadGuildList(buffer, GuildType.Religion);

    private void ReadGuildList(string[] buffer, GuildType? forcedType = null)
    {
        EnsureCatalog(ResolveLocale());

        if (buffer.Length < 2 || !int.TryParse(buffer[1], out int count))
            return;

        // Each record is four fields starting at index 2 (id, name, parent id, Knows); the loop
        // stops after count records, when a full record no longer fits, or at the first id that
        // does not parse.
        for (int i = 2; count > 0 && i + 3 < buffer.Length; i += 4, count--)
        {
            if (!uint.TryParse(buffer[i], out uint id))
                break;

            GuildInfo guild = GetOrCreate(id);
            guild.SetName(buffer[i + 1]);
            // A parent id that is zero or not a number detaches the guild from its parent.
            guild.Parent = uint.TryParse(buffer[i + 2], out uint parentId) && parentId != 0
                ? GetOrCreate(parentId)
                : null;
            guild.Knows = ParseInt(buffer[i + 3]);
            if (forcedType.HasValue)
            {
                // Religion lists force the type, so guilds created from the buffer and not in the
                // catalog still match a Religion screen.
                guild.GuildType = forcedType.Value;
            }
        }

        if (_isOpen)
        {
            RebuildVisibleGuilds(clearKnownLevels: false);
            ComputeAdvisor();
        }

        RaiseChanged();
    }

    public void ReadNewGuildInfo(string[] buffer)
    {
        _waitForServer = false;

        // An unparsable id or a buffer under three entries is ignored, but the pending flag has
        // already been cleared.
        if (buffer.Length < 3 || !uint.TryParse(buffer[1], out uint id))
            return;

        GuildInfo guild = GetOrCreate(id);
        guild.SetNewInfo(buffer);

        if (_selectedGuildId == (int)id)
            RefreshSelection();

        RaiseChanged();
    }

    public void ReadLevelInfo(string[] buffer, int combatLevel, int religionLevel, long playerGold, long combatExp, long religionExp, int locType)
    {
        _waitForServer = false;

        if (buffer.Length < 7)
            return;

        // Index 2 holds the lessons available, 3 the free lessons, 5 the gold per lesson and 6 the
        // gold for all lessons.
        _lessonsAvailable = ParseInt(buffer[2]);
        _freeLessonsAvailable = Math.Max(0, ParseInt(buffer[3]));
        _goldPerLesson = ParseLong(buffer[5]);
        _goldForAllLessons = ParseLong(buffer[6]);
        _goldLessonsAvailable = 0;

        // A value of 1 at index 1 makes the religion level the base for the gold count; anything
        // else uses the combat level.
        int originalLevel = ParseInt(buffer[1]) == 1 ? religionLevel : combatLevel;
        BindPlayerLevels(combatLevel, religionLevel);

        long expSum = 0;
        // Counts how many pending levels the gold covers cumulatively: with base level 10, 3
        // lessons, costs 100, 200 and 300, and 350 gold, the sums are 100 and 300 (both covered)
        // and then 600, so the count is 2.
        for (int level = originalLevel - _lessonsAvailable; level < originalLevel; level++)
        {
            long expForLevel = _showType == GuildType.Religion
                ? PlayerLevelCosts.GoldForReligionLevel(level)
                : PlayerLevelCosts.GoldForLevel(level);
            expSum += expForLevel;
            if (expSum > playerGold)
            {
                break;
            }

            _goldLessonsAvailable++;
        }

        // Level info carries reset costs at indices 7 and 8 instead of the legacy 65 and 66.
        ApplyResetCosts(buffer, locType, 7, 8);

        if (_isOpen)
        {
            BuildInfoLines();
            if (_selectedGuildId > 0)
                RefreshSelection();
            ComputeAdvisor();
        }

        RaiseChanged();
    }

    private void ApplyResetCosts(string[] buffer, int locType, int resetIndex = 65, int nextIndex = 66)
    {
        // These location types never show a reset cost, whatever the buffer holds.
        if (locType is 23 or 24 or 30 or 31)
        {
            _resetCost = "";
            _resetNextCost = "";
            return;
        }

        if (buffer.Length > resetIndex)
        {
            _resetCost = buffer[resetIndex];
            _resetNextCost = buffer.Length > nextIndex ? buffer[nextIndex] : "";
        }
        else
        {
            _resetCost = "";
            _resetNextCost = "";
        }
    }

    private static string FormatMoney(long amount) =>
        amount.ToString("N0", CultureInfo.InvariantCulture).Replace(",", " ");

    public void SelectGuild(uint guildId, bool requestDetailsIfMissing = true)
    {
        _selectedGuildId = (int)guildId;

        // Details are requested only for guilds already in the tree that lack them; an unknown id
        // is selected without a request.
        if (requestDetailsIfMissing && _guilds.TryGetValue(guildId, out GuildInfo? guild) && !guild.HasDetails)
        {
            DetailsRequested?.Invoke(guildId);
        }

        RefreshSelection();
        RaiseChanged();
    }

    public GuildInfo? TryGetGuild(uint id) => _guilds.TryGetValue(id, out GuildInfo? info) ? info : null;

    public void RebuildVisibleGuilds(bool clearKnownLevels)
    {
        if (clearKnownLevels)
            _knownLevels = 0;

        _visibleGuildIds.Clear();

        foreach (GuildBaseEntry entry in GuildCatalog.BaseEntries)
        {
            // Only catalog guilds of the shown type that exist in the tree are listed, in catalog
            // order.
            if (entry.Type != _showType || !_guilds.TryGetValue(entry.Id, out _))
            {
                continue;
            }

            _visibleGuildIds.Add(entry.Id);
        }

        // Clone guilds join the warrior list once the visible Knows add up to 360 or more, and
        // then count toward the total below.
        if (_showType == GuildType.Warrior && SumVisibleKnows() >= 360)
        {
            AppendCloneGuilds();
        }

        _knownLevels = SumVisibleKnows();

        // Keeps an existing selection even if that guild is no longer visible.
        if (_selectedGuildId <= 0 && _visibleGuildIds.Count > 0)
        {
            _selectedGuildId = (int)_visibleGuildIds[0];
        }
    }

    private int SumVisibleKnows()
    {
        int sum = 0;
        foreach (uint id in _visibleGuildIds)
        {
            sum += TryGetGuild(id)?.Knows ?? 0;
        }

        return sum;
    }

    private void AppendCloneGuilds()
    {
        foreach (GuildBaseEntry entry in GuildCatalog.BaseEntries)
        {
            if (entry.Type != GuildType.Clones)
            {
                continue;
            }

            if (!GuildCatalog.IsVisibleCloneGuild(entry.Id))
            {
                continue;
            }

            if (!_guilds.TryGetValue(entry.Id, out _))
            {
                continue;
            }

            if (!_visibleGuildIds.Contains(entry.Id))
            {
                _visibleGuildIds.Add(entry.Id);
            }
        }
    }

    private void RefreshSelection()
    {
        // A missing or unknown selection clears the rows and all upgrade and downgrade flags.
        if (_selectedGuildId <= 0 || !_guilds.TryGetValue((uint)_selectedGuildId, out GuildInfo? info))
        {
            LessonRows = Array.Empty<GuildLessonRow>();
            _upgradeableLessonCount = 0;
            CanDowngradeSelected = false;
            ShowUpgradeGoldCost = false;
            SelectedUpgradeGoldCost = 0;
            return;
        }

        List<GuildLessonRow> rows = new();
        _upgradeableLessonCount = 0;

        // Clones show 5 rows and other types 15; Religion shows the block of 15 containing Knows,
        // so Knows 17 gives rows 15 to 29 with descriptions indexed 0 to 14.
        int max = info.GuildType == GuildType.Clones ? 5 : 15;
        int baseLearned = 0;
        if (info.GuildType == GuildType.Religion)
        {
            baseLearned = (info.Knows / 15) * 15;
            max = (info.Knows / 15 + 1) * 15;
        }

        int availableForUpgrade = _lessonsAvailable;
        bool isPetGuild = _showType == GuildType.Pet;

        for (int lesson = baseLearned; lesson < max; lesson++)
        {
            GuildLevelRowState state;
            // Order matters: locks are checked before Learned, so a locked guild never shows
            // learned rows.
            if (isPetGuild && _petLessonStart <= 0)
            {
                state = GuildLevelRowState.ParentLocked;
            }
            else if (!info.CanUpgrade)
            {
                state = GuildLevelRowState.ParentLocked;
            }
            else if (lesson < info.Knows)
            {
                state = GuildLevelRowState.Learned;
            }
            else if (lesson < info.Knows + availableForUpgrade)
            {
                // With Knows 3, 4 lessons available, 1 free and 2 affordable by gold, lessons 3
                // and 4 are Available, 5 and 6 NotEnoughGold, and 7 onward NotEnoughLevels.
                if (lesson < info.Knows + _freeLessonsAvailable ||
                    lesson < info.Knows + _goldLessonsAvailable)
                {
                    state = GuildLevelRowState.Available;
                    _upgradeableLessonCount++;
                }
                else
                {
                    state = GuildLevelRowState.NotEnoughGold;
                }
            }
            else
            {
                state = GuildLevelRowState.NotEnoughLevels;
            }

            int descriptionLesson = info.GuildType == GuildType.Religion ? lesson - baseLearned : lesson;
            // Pet rows are numbered from the lesson start (start 16 gives 16 to 30), or 0 while
            // pet lessons are locked; other guilds number from 1.
            int levelNumber = isPetGuild
                ? (_petLessonStart <= 0 ? 0 : _petLessonStart + lesson)
                : lesson + 1;
            rows.Add(new GuildLessonRow
            {
                LevelNumber = levelNumber,
                Description = info.GetDescription(descriptionLesson),
                State = state
            });
        }

        LessonRows = rows;
        ApplySelectedUpgradeGoldCost(info, baseLearned, max);

        CanDowngradeSelected = ShowDowngradeButton && info.Knows > 0;
        // A guild at its row maximum cannot be downgraded while any visible child guild has Knows
        // above zero.
        if (CanDowngradeSelected && info.Knows >= max)
        {
            foreach (uint guildId in _visibleGuildIds)
            {
                if (TryGetGuild(guildId)?.Parent?.Id == info.Id
                    && (TryGetGuild(guildId)?.Knows ?? 0) > 0)
                {
                    CanDowngradeSelected = false;
                    return;
                }
            }
        }
    }

    private void ApplySelectedUpgradeGoldCost(GuildInfo info, int minLevel, int maxLevel)
    {
        ShowUpgradeGoldCost = false;
        SelectedUpgradeGoldCost = 0;

        if (!info.CanUpgrade)
        {
            return;
        }

        int currentLevel = info.Knows;
        if (currentLevel < minLevel || currentLevel >= maxLevel)
        {
            return;
        }

        // Since currentLevel equals Knows, this returns whenever no lessons are available.
        if (currentLevel >= info.Knows + _lessonsAvailable)
        {
            return;
        }

        ShowUpgradeGoldCost = true;
        // The shown cost is 0 when any free lesson remains, otherwise the gold per lesson from the
        // level info.
        SelectedUpgradeGoldCost =
            currentLevel < info.Knows + _freeLessonsAvailable
            ? 0
            : _goldPerLesson;
    }

    public void BuildInfoLines()
    {
        if (_showType == GuildType.Pet)
        {
            // The pet guild level is one below the lesson start, so a start of 16 shows 15, and a
            // start of 0 shows 0.
            int guildLevel = _petLessonStart > 0 ? _petLessonStart - 1 : 0;
            InfoLines = new[]
            {
                BeldeVex.Autoload.GameLocale.TrFormat(
                    "GUILD_INFO_LEVELS",
                    _petCombatLevel,
                    guildLevel)
            };
            return;
        }

        List<string> info = new()
        {
            BeldeVex.Autoload.GameLocale.TrFormat("GUILD_INFO_LEVELS", _playerLevel, _knownLevels)
        };

        // The lesson lines appear only for positive counts, so the list holds one to three lines.
        if (_lessonsAvailable > 0)
        {
            info.Add(
                BeldeVex.Autoload.GameLocale.TrFormat(
                    "GUILD_INFO_LESSONS",
                    _lessonsAvailable));
        }

        if (_freeLessonsAvailable > 0)
        {
            info.Add(
                BeldeVex.Autoload.GameLocale.TrFormat(
                    "GUILD_INFO_FREE_LESSONS",
                    _freeLessonsAvailable));
        }

        InfoLines = info;
    }

    public void MarkWaitingForServer()
    {
        _waitForServer = true;
    }

    public void ComputeAdvisor(int race = 0)
    {
        _recommendedGuildId = 0;
        // Only Warrior screens with a race from 1 to 5 get a recommendation; every other call
        // clears it to 0 and still notifies.
        if (_showType != GuildType.Warrior || race <= 0 || race > 5)
        {
            RaiseChanged();
            return;
        }

        uint recommended = GetNeedGuildId(race);
        _recommendedGuildId = (int)recommended;
        RaiseChanged();
    }

    private uint GetNeedGuildId(int race)
    {
        // Walks the advisor table up to the player level plus one, capped at 380, counting how
        // often each guild appears and returning the first guild whose count exceeds its Knows;
        // with table entries A, A, B and Knows A = 1, level 2 returns A.
        int levelCount = Math.Min(_playerLevel + 1, 380);
        List<(uint id, int count, int knows)> counts = new();
        int elementChoice = 0;

        for (int level = 1; level <= levelCount; level++)
        {
            uint id = GuildAdvisorTable.Get(race, level);
            // Only these three ids are remapped, and elementChoice is shared across the whole
            // walk, so one group is chosen once per call.
            if (id is 5 or 30 or 42)
            {
                id = ResolveElementGuildId(id, ref elementChoice);
            }

            bool found = false;
            for (int i = 0; i < counts.Count; i++)
            {
                if (counts[i].id == id)
                {
                    found = true;
                    var entry = counts[i];
                    entry.count++;
                    counts[i] = entry;
                    if (entry.count > entry.knows)
                        return id;
                    break;
                }
            }

            if (!found)
            {
                int knows = TryGetGuild(id)?.Knows ?? 0;
                counts.Add((id, 1, knows));
                // A guild seen for the first time with Knows 0 is recommended at once.
                if (1 > knows)
                    return id;
            }
        }

        return 0;
    }

    private uint ResolveElementGuildId(uint id, ref int elementChoice)
    {
        if (elementChoice == 0)
        {
            // The group with the highest summed Knows wins; ties go to the first group over the
            // others and to the second over the third.
            int fire = SumKnows(5, 30, 42);
            int water = SumKnows(22, 31, 41);
            int air = SumKnows(23, 32, 43);
            if (fire >= water)
            {
                elementChoice = fire >= air ? 1 : 3;
            }
            else
            {
                elementChoice = water >= air ? 2 : 3;
            }
        }

        // Choice 1 or any other value leaves the id unchanged; 2 and 3 map 30, 42 and the rest (5)
        // to the matching ids of their group.
        return elementChoice switch
        {
            2 => id switch
            {
                30 => 31u,
                42 => 41u,
                _ => 22u
            },
            3 => id switch
            {
                30 => 32u,
                42 => 43u,
                _ => 23u
            },
            _ => id
        };
    }

    private int SumKnows(params uint[] ids)
    {
        int sum = 0;
        foreach (uint id in ids)
        {
            sum += TryGetGuild(id)?.Knows ?? 0;
        }

        return sum;
    }

    private GuildInfo GetOrCreate(uint id)
    {
        if (_guilds.TryGetValue(id, out GuildInfo? info))
            return info;

        GuildInfo created = new GuildInfo(id);
        // Created entries have only an id; type, parent and name come from the catalog or the
        // server later.
        _guilds[id] = created;
        return created;
    }

    /// <summary>
    /// Unparsable text becomes 0, so malformed fields read as zero rather than failing.
    /// </summary>
    private static int ParseInt(string value) => int.TryParse(value, out int result) ? result : 0;
    private static long ParseLong(string value) => long.TryParse(value, out long result) ? result : 0L;

    /// <summary>
    /// Locale whose names were last applied, compared by EnsureCatalog to skip redundant work.
    /// </summary>
    private string _namesLocale = "";

    private void RaiseChanged() => Changed?.Invoke();
}
