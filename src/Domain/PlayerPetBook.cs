/*
 * Tracks the player's pets from server packets: the owned list, a view filtered by favorites for
 * display, the active pet, and a temporary list of family options offered for choice. Packet
 * handlers replace or patch this state, and the visible list and selected id are then recomputed
 * so they stay consistent; each change raises Changed. Favorite ids and the favorites-only filter
 * are loaded and saved under a character key, so EnsureCharacter must bind a key before toggles
 * are saved. A switch lock, measured against Environment.TickCount64, blocks energy item use for
 * ten seconds after it is armed.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Storage;

namespace BeldeVex.Domain;

public sealed class PlayerPet
{
    public int Id { get; init; }
    public string TypeName { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Renamed { get; set; }
    public int CombatLevel { get; set; }
    public int GuildLevel { get; set; }
    public string ExpText { get; set; } = "";
    public string EnergyText { get; set; } = "";
    public long ExpireUnix { get; set; }
    public bool Aging { get; set; }
    public bool GainsExp { get; set; }
    public int FamilyId { get; set; }
    public uint ImageId { get; set; }
    public uint ImageTime { get; set; }
    public bool Active { get; set; }
    public bool Favorite { get; set; }
    public string Description { get; set; } = "";
    public string CostText { get; set; } = "";

    /// <summary>
    /// Shows the type name alone unless the pet was renamed to a non-empty name; Name "Rex" with
    /// TypeName "Wolf" gives "Rex (Wolf)".
    /// </summary>
    public string Caption
    {
        get
        {
            if (!Renamed || string.IsNullOrEmpty(Name))
                return TypeName;
            return Name + " (" + TypeName + ")";
        }
    }
}

public sealed class PlayerPetBook
{
    /// <summary>
    /// Duration in milliseconds that ArmSwitchLock adds to the current tick count.
    /// </summary>
    public const int SwitchLockMs = 10_000;
    /// <summary>
    /// Item ids that IsEnergyItem matches.
    /// </summary>
    public const uint EnergyItemLeadTotem = 85249;
    public const uint EnergyItemB = 85279;
    public const uint EnergyItemC = 85906;

    private readonly List<PlayerPet> _pets = new();
    private readonly List<PlayerPet> _visible = new();
    private readonly List<PlayerPet> _family = new();
    /// <summary>
    /// Favorite ids for the bound character. An id stays here even when its pet is missing from the
    /// current list, so the flag comes back on the next list packet.
    /// </summary>
    private readonly HashSet<int> _favoriteIds = new();
    private string _characterKey = "";
    private bool _favoritesOnly;
    /// <summary>
    /// Id 0 means no pet; the lookup helpers return null for it.
    /// </summary>
    private int _activeId;
    private int _selectedId;
    private bool _summoned;
    /// <summary>
    /// Set to 0 by Reset, which leaves SwitchLocked false.
    /// </summary>
    private long _switchUnlockAtMs;
    private bool _familyOpen;
    private int _selectedFamilyId;

    public event Action? Changed;

    public bool FavoritesOnly => _favoritesOnly;
    public bool Summoned => _summoned;
    /// <summary>
    /// An open flag with no options still reports the offer as closed.
    /// </summary>
    public bool FamilyOfferOpen => _familyOpen && _family.Count > 0;
    public int SelectedPetId => _selectedId;
    public int SelectedFamilyId => _selectedFamilyId;
    public IReadOnlyList<PlayerPet> VisiblePets => _visible;
    public IReadOnlyList<PlayerPet> FamilyOptions => _family;
    public bool SwitchLocked => Environment.TickCount64 < _switchUnlockAtMs;
    public bool HasAny => _pets.Count > 0;

    /// <summary>
    /// The active pet's guild level plus one, or 0 when nothing is summoned or the active id is not
    /// in the list.
    /// </summary>
    public int GuildLessonStart
    {
        get
        {
            if (!_summoned || !TryGetActive(out PlayerPet active))
                return 0;
            return active.GuildLevel + 1;
        }
    }

    public int ActiveCombatLevel
    {
        get
        {
            if (!_summoned || !TryGetActive(out PlayerPet active))
                return 0;
            return active.CombatLevel;
        }
    }

    public static bool IsEnergyItem(uint itemId) =>
        itemId is EnergyItemLeadTotem or EnergyItemB or EnergyItemC;

    /// <summary>
    /// True in combat, or within SwitchLockMs of the last ArmSwitchLock call.
    /// </summary>
    public bool BlocksEnergyItemUse(bool inCombat) => inCombat || SwitchLocked;

    public void Reset()
    {
        _pets.Clear();
        _visible.Clear();
        _family.Clear();
        _favoriteIds.Clear();
        _characterKey = "";
        _favoritesOnly = false;
        _activeId = 0;
        _selectedId = 0;
        _summoned = false;
        _switchUnlockAtMs = 0;
        _familyOpen = false;
        _selectedFamilyId = 0;
        Changed?.Invoke();
    }

    /// <summary>
    /// Arming again restarts the full ten seconds from now rather than adding to the time left.
    /// </summary>
    public void ArmSwitchLock()
    {
        _switchUnlockAtMs = Environment.TickCount64 + SwitchLockMs;
        Changed?.Invoke();
    }

    /// <summary>
    /// The key is built from login and player id. An empty key clears favorites and skips loading,
    /// so later toggles stay in memory only.
    /// </summary>
    public void EnsureCharacter(string login, int playerId)
    {
        string next = ClientDataPaths.BuildCharacterKey(login, playerId);
        if (next == _characterKey)
            return;

        _characterKey = next;
        _favoriteIds.Clear();
        _favoritesOnly = false;
        if (!string.IsNullOrEmpty(next))
            PetFavoriteStore.Load(next, out _favoritesOnly, _favoriteIds);
        // Pets already loaded still carry flags from the previous key, so their flags are
        // recomputed from the new set.
        ApplyFavoriteFlags();
        RebuildVisible();
        Changed?.Invoke();
    }

    public void SetFavoritesOnly(bool favoritesOnly)
    {
        if (_favoritesOnly == favoritesOnly)
            return;

        _favoritesOnly = favoritesOnly;
        if (!string.IsNullOrEmpty(_characterKey))
            PetFavoriteStore.SaveFilter(_characterKey, _favoritesOnly);
        RebuildVisible();
        // The filter can hide the selected pet, so the selection moves to the active pet or to the
        // first visible one.
        KeepSelection();
        Changed?.Invoke();
    }

    public void ToggleFavorite(int petId)
    {
        PlayerPet? pet = FindPet(petId);
        if (pet == null)
            return;

        // The flag and the id set change together, so the next list packet reproduces the flag.
        pet.Favorite = !pet.Favorite;
        if (pet.Favorite)
            _favoriteIds.Add(petId);
        else
            _favoriteIds.Remove(petId);

        if (!string.IsNullOrEmpty(_characterKey))
            PetFavoriteStore.SaveFavorites(_characterKey, _favoriteIds);

        RebuildVisible();
        KeepSelection();
        Changed?.Invoke();
    }

    /// <summary>
    /// Only a visible pet can be selected, and 0 clears the selection; an id that is not visible is
    /// ignored.
    /// </summary>
    public void Select(int petId)
    {
        if (_selectedId == petId)
            return;
        if (petId != 0 && FindVisible(petId) == null)
            return;
        _selectedId = petId;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike Select, id 0 has no special meaning here; it succeeds only if a family option has id
    /// 0.
    /// </summary>
    public void SelectFamily(int familyPetId)
    {
        if (_selectedFamilyId == familyPetId)
            return;
        if (FindFamily(familyPetId) == null)
            return;
        _selectedFamilyId = familyPetId;
        Changed?.Invoke();
    }

    public void CloseFamilyOffer()
    {
        // Returns early only when the offer is already fully closed, so options left over with the
        // flag off are still cleared.
        if (!_familyOpen && _family.Count == 0)
            return;
        _familyOpen = false;
        _family.Clear();
        _selectedFamilyId = 0;
        Changed?.Invoke();
    }

    public PlayerPet? SelectedPet => FindVisible(_selectedId);
    public PlayerPet? SelectedFamily => FindFamily(_selectedFamilyId);

    /// <summary>
    /// When this returns false the out value is null, so callers must check the result.
    /// </summary>
    public bool TryGetActive(out PlayerPet pet)
    {
        PlayerPet? active = FindPet(_activeId);
        if (active == null)
        {
            pet = null!;
            return false;
        }
        pet = active;
        return true;
    }

    /// <summary>
    /// Summoned is true when any entity flagged IsFamil belongs to this player; a player id of 0 or
    /// less always means not summoned.
    /// </summary>
    public void SyncSummoned(IReadOnlyList<EntityBrief> entities, int playerId)
    {
        bool summoned = false;
        if (playerId > 0)
        {
            for (int i = 0; i < entities.Count; i++)
            {
                EntityBrief entity = entities[i];
                if (entity.IsFamil && entity.PersId == playerId)
                {
                    summoned = true;
                    break;
                }
            }
        }
        if (_summoned == summoned)
            return;
        _summoned = summoned;
        Changed?.Invoke();
    }

    /// <summary>
    /// Layout: buffer[1] is the pet count, then 15 fields per pet, starting with its id. A missing
    /// or bad count parses to 0 and gives an empty list. Parsing stops at the first truncated
    /// record and keeps the pets read up to that point.
    /// </summary>
    public void ApplyList(string[] buffer)
    {
        _pets.Clear();
        int count = ParseInt(Field(buffer, 1));
        int index = 2;
        for (int i = 0; i < count; i++)
        {
            if (index >= buffer.Length)
                break;
            var pet = new PlayerPet { Id = ParseInt(buffer[index]) };
            if (!ReadPet(buffer, ref index, pet))
                break;
            // Favorite and active flags come from local state, not from the packet, so they
            // survive list refreshes.
            pet.Favorite = _favoriteIds.Contains(pet.Id);
            pet.Active = pet.Id == _activeId;
            _pets.Add(pet);
        }
        RebuildVisible();
        KeepSelection();
        Changed?.Invoke();
    }

    /// <summary>
    /// Clears the summoned flag until the next SyncSummoned finds the pet in the world. An empty
    /// selection takes the new active id directly, without checking that the pet is visible.
    /// </summary>
    public void ApplyActive(string[] buffer)
    {
        int activeId = ParseInt(Field(buffer, 1));
        _activeId = activeId;
        for (int i = 0; i < _pets.Count; i++)
            _pets[i].Active = _pets[i].Id == activeId;
        _summoned = false;
        if (_selectedId == 0)
            _selectedId = activeId;
        Changed?.Invoke();
    }

    /// <summary>
    /// With three or more fields, buffer[1] is a pet id and buffer[2] its energy text, and unknown
    /// pets are ignored. With exactly two fields, buffer[1] goes to the active pet. Shorter buffers
    /// change nothing.
    /// </summary>
    public void ApplyEnergy(string[] buffer)
    {
        if (buffer.Length >= 3)
        {
            int petId = ParseInt(buffer[1]);
            PlayerPet? pet = FindPet(petId);
            if (pet == null)
                return;
            pet.EnergyText = buffer[2];
            Changed?.Invoke();
            return;
        }

        if (buffer.Length == 2 && TryGetActive(out PlayerPet active))
        {
            active.EnergyText = buffer[1];
            Changed?.Invoke();
        }
    }

    public void ApplyActiveExp(int combatLevel, int exp)
    {
        if (combatLevel <= 0 || !TryGetActive(out PlayerPet active))
            return;
        active.CombatLevel = combatLevel;
        // At level 10 with exp 12 this shows "12 / 30".
        int need = PetLevelExp(combatLevel);
        active.ExpText = $"{exp} / {need}";
        Changed?.Invoke();
    }

    /// <summary>
    /// Layout: buffer[1] is the option count, then five fields per option: id, type name, image id,
    /// description, cost. The offer opens with the first option selected only if at least one
    /// option was parsed.
    /// </summary>
    public void ApplyFamily(string[] buffer)
    {
        _family.Clear();
        _familyOpen = false;
        _selectedFamilyId = 0;

        int count = ParseInt(Field(buffer, 1));
        int index = 2;
        for (int i = 0; i < count; i++)
        {
            if (index >= buffer.Length)
                break;
            var option = new PlayerPet { Id = ParseInt(buffer[index]) };
            if (!ReadFamily(buffer, ref index, option))
                break;
            _family.Add(option);
        }

        if (_family.Count == 0)
        {
            Changed?.Invoke();
            return;
        }

        _familyOpen = true;
        _selectedFamilyId = _family[0].Id;
        Changed?.Invoke();
    }

    /// <summary>
    /// Integer formula: at level 10, (15 * 11) / 3 + 5 = 60, halved to 30. From level 500 up, n
    /// grows by 1% for each level above 499: level 500 gives 84340 * 1.01 = 85183 after truncation,
    /// then 42591.
    /// </summary>
    public static int PetLevelExp(int level)
    {
        // Negative levels count as 0: (5 * 1) / 3 + 5 = 6, halved to 3.
        if (level < 0)
            level = 0;
        int n = (5 + level) * (level + 1) / 3 + 5;
        if (level >= 500)
            n = (int)(n * (1 + (level - 499) * 0.01));
        return n / 2;
    }

    private void ApplyFavoriteFlags()
    {
        for (int i = 0; i < _pets.Count; i++)
            _pets[i].Favorite = _favoriteIds.Contains(_pets[i].Id);
    }

    private void RebuildVisible()
    {
        _visible.Clear();
        for (int i = 0; i < _pets.Count; i++)
        {
            PlayerPet pet = _pets[i];
            if (_favoritesOnly && !pet.Favorite)
                continue;
            _visible.Add(pet);
        }
    }

    /// <summary>
    /// Fallback order: the current selection if it is visible, then the active pet, then the first
    /// visible pet, and otherwise 0.
    /// </summary>
    private void KeepSelection()
    {
        if (FindVisible(_selectedId) != null)
            return;
        if (FindVisible(_activeId) != null)
        {
            _selectedId = _activeId;
            return;
        }
        _selectedId = _visible.Count > 0 ? _visible[0].Id : 0;
    }

    private PlayerPet? FindPet(int id)
    {
        if (id == 0)
            return null;
        for (int i = 0; i < _pets.Count; i++)
        {
            if (_pets[i].Id == id)
                return _pets[i];
        }
        return null;
    }

    private PlayerPet? FindVisible(int id)
    {
        if (id == 0)
            return null;
        for (int i = 0; i < _visible.Count; i++)
        {
            if (_visible[i].Id == id)
                return _visible[i];
        }
        return null;
    }

    /// <summary>
    /// Has no shortcut for id 0, unlike the other two lookups.
    /// </summary>
    private PlayerPet? FindFamily(int id)
    {
        for (int i = 0; i < _family.Count; i++)
        {
            if (_family[i].Id == id)
                return _family[i];
        }
        return null;
    }

    /// <summary>
    /// Needs fields index through index + 14, fifteen in all; the field at index is the id, which
    /// the caller has already read. Aging is true when its field is "0", and GainsExp is true for
    /// any value other than "0".
    /// </summary>
    private static bool ReadPet(string[] buffer, ref int index, PlayerPet pet)
    {
        if (index + 14 >= buffer.Length)
            return false;

        pet.TypeName = buffer[index + 1];
        pet.ImageId = ParseUInt(buffer[index + 2]);
        pet.ImageTime = ParseUInt(buffer[index + 3]);
        pet.Name = buffer[index + 4];
        pet.Renamed = buffer[index + 5] != "0";
        pet.CombatLevel = ParseInt(buffer[index + 6]);
        pet.GuildLevel = ParseInt(buffer[index + 7]);
        pet.ExpText = buffer[index + 8];
        pet.EnergyText = buffer[index + 9];
        pet.ExpireUnix = ParseLong(buffer[index + 10]);
        pet.Aging = buffer[index + 11] == "0";
        pet.GainsExp = buffer[index + 12] != "0";
        pet.Description = buffer[index + 13];
        pet.FamilyId = ParseInt(buffer[index + 14]);

        // A blank name, or one equal to the type name, does not count as a rename, so Caption
        // shows the type alone.
        if (string.IsNullOrEmpty(pet.Name) || string.Equals(pet.Name, pet.TypeName, StringComparison.Ordinal))
            pet.Renamed = false;

        index += 15;
        return true;
    }

    /// <summary>
    /// Needs fields index through index + 4; name, levels and the other fields keep their defaults.
    /// </summary>
    private static bool ReadFamily(string[] buffer, ref int index, PlayerPet option)
    {
        if (index + 4 >= buffer.Length)
            return false;

        option.TypeName = buffer[index + 1];
        option.ImageId = ParseUInt(buffer[index + 2]);
        option.Description = buffer[index + 3];
        option.CostText = buffer[index + 4];
        index += 5;
        return true;
    }

    /// <summary>
    /// A read out of range yields "", which ParseInt turns into 0.
    /// </summary>
    private static string Field(string[] buffer, int index) =>
        index >= 0 && index < buffer.Length ? buffer[index] : "";

    /// <summary>
    /// A parse failure returns 0 instead of throwing, so malformed fields become zero values.
    /// </summary>
    private static int ParseInt(string value) => int.TryParse(value, out int parsed) ? parsed : 0;
    private static uint ParseUInt(string value) => uint.TryParse(value, out uint parsed) ? parsed : 0U;
    private static long ParseLong(string value) => long.TryParse(value, out long parsed) ? parsed : 0L;
}
