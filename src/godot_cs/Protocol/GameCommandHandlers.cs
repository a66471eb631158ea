/*
 * Routes server packets to handlers and applies them to the game state. Configure stores the
 * shared WorldState, the CommandRouter and the UI refresh callbacks, then registers one handler
 * per packet tag, plus a fallback for unregistered tags. Each handler receives the split fields,
 * with the tag at index 0 (as OnDefault reports it) and arguments from index 1. Handlers read
 * those fields leniently: a missing or malformed field becomes 0, an empty string or an early
 * return. They write into WorldState, the GameSession and GameLocale singletons, and then call the
 * matching refresh callback. Item catalog changes are bracketed by BeginUpdate/EndUpdate so
 * several lookups are handled as one batch.
 */
using System.Globalization;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.Protocol;
using BeldeVex.Mobile;

namespace BeldeVex.Protocol;

/// <summary>Registers classic DS client packet handlers shared by desktop and Android.</summary>
public sealed class GameCommandHandlers
{
    /// <summary>
    /// Stays null until Configure runs, so no registered handler may be dispatched before Configure
    /// has been called.
    /// </summary>
    private WorldState _world = null!;
    private CommandRouter _router = null!;
    /// <summary>
    /// Every callback starts as a no-op and is replaced by Configure; handlers call them without a
    /// null check.
    /// </summary>
    private Action _enterWorldCallback = () => { };
    private Action _scheduleInventoryUiRefresh = () => { };
    private Action _scheduleChatUiRefresh = () => { };
    private Action _schedulePlayerUiRefresh = () => { };
    private Action _scheduleEntitiesUiRefresh = () => { };
    private Action _scheduleShopUiRefresh = () => { };
    private Action _scheduleInnUiRefresh = () => { };
    private Action _scheduleGuildTreeUiRefresh = () => { };

    private void OnDrawState(string[] buffer)
    {
        // A missing or non-numeric field 1 becomes 0, so a malformed packet resets the draw state
        // instead of being ignored.
        var state = buffer.Length > 1 ? ParseInt(buffer[1]) : 0;
        _world.SetPlayerDrawState(state);
    }

    private void OnProtectTarget(string[] buffer)
    {
        // Same lenient rule as the draw state: an absent or unparsable id sets 0.
        var id = buffer.Length > 1 ? ParseInt(buffer[1]) : 0;
        _world.SetProtectTargetId(id);
    }

    private void OnProtectedBy(string[] buffer)
    {
        var id = buffer.Length > 1 ? ParseInt(buffer[1]) : 0;
        _world.SetProtectedById(id);
    }

    private void OnGroupTarget(string[] buffer)
    {
        var id = buffer.Length > 1 ? ParseInt(buffer[1]) : 0;
        _world.SetGroupTargetId(id);
    }

    /// <summary>Single slider CAPTCHA (<c>cap</c>).</summary>
    private void OnCap(string[] buffer)
    {
        // Field 1 holds a Base64 value that PersIdCrypto decrypts; the packet is dropped if
        // decryption yields blank text.
        if (buffer.Length < 2)
            return;

        var captchaPlain = PersIdCrypto.TryDecryptBase64(buffer[1]);
        if (string.IsNullOrWhiteSpace(captchaPlain))
            return;

        if (!int.TryParse(captchaPlain.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var captcha))
            return;

        // Only values 25 to 250 inclusive raise the slider; for example "120" is raised and "20"
        // or "300" is silently dropped.
        if (captcha is < 25 or > 250)
            return;

        _world.RaiseSlideCaptcha(captcha);
    }

    /// <summary>Fish CAPTCHA (<c>fcap</c>).</summary>
    private void OnFcap(string[] buffer)
    {
        // Always five slots. Fields 1 to 5 fill slots 0 to 4, and a missing or unparsable field
        // leaves its slot at 0; for example ["fcap","7","x"] gives [7,0,0,0,0]. The event is
        // raised even when no values arrive.
        var captchaValues = new int[5];
        for (var i = 0; i < captchaValues.Length; i++)
        {
            if (buffer.Length <= i + 1)
                break;

            if (int.TryParse(buffer[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                captchaValues[i] = value;
        }

        _world.RaiseFishCaptcha(captchaValues);
    }

    private void OnMsg(string[] buffer)
    {
        if (buffer.Length < 2)
            return;

        // Parsed messages are filtered by relations and stored with their kind and nicks; text
        // that does not parse is appended as a raw line.
        if (ServerChatMessageParser.TryParse(buffer[1], out var parsed))
        {
            // Relations must be loaded before ShouldDrop consults them.
            _world.EnsureRelationsLoaded();
            if (ChatRelationFilter.ShouldDrop(_world.Relations, parsed.ColorCode, parsed.SourceNick, parsed.DestinationNick))
                return;

            _world.Chat.Append(parsed.Kind, parsed.Text, parsed.DestinationNick, parsed.SourceNick, parsed.ColorCode);
            TryNotifyIncomingPrivateMessage(parsed);
        }
        else
        {
            _world.Chat.AppendLine(buffer[1]);
        }

        _scheduleChatUiRefresh();
    }

    /// <summary>
    /// Forwards a private message to the keep-alive daemon, which exists only when
    /// ConnectionKeepAliveDaemon.Instance is set. It skips non-private kinds, the case where the
    /// player's name is still unknown, and echoes of the player's own messages (name compared
    /// case-insensitively). An empty source nick is still forwarded.
    /// </summary>
    private void TryNotifyIncomingPrivateMessage(ParsedServerChatMessage parsed)
    {
        if (parsed.Kind != ChatMessageKind.Private)
            return;

        var playerName = _world.Player.Name;
        if (string.IsNullOrEmpty(playerName))
            return;
        if (!string.IsNullOrEmpty(parsed.SourceNick)
            && string.Equals(parsed.SourceNick, playerName, StringComparison.OrdinalIgnoreCase))
            return;

        var daemon = ConnectionKeepAliveDaemon.Instance;
        if (daemon == null)
            return;

        daemon.NotifyPrivateMessage(parsed.SourceNick, parsed.Text);
    }

    /// <summary>Localized combat notice (<c>mes</c>).</summary>
    private void OnMes(string[] buffer)
    {
        if (buffer.Length < 2 || !int.TryParse(buffer[1], out var textId))
            return;

        // Six template parameters come from fields 2 to 7, and absent ones become "". For example,
        // a 4-field packet gives [f2, f3, "", "", "", ""].
        var parameters = new string[6];
        for (var i = 0; i < parameters.Length; i++)
            parameters[i] = i + 2 < buffer.Length ? buffer[i + 2] : "";

        // An unknown text id or a failed format drops the notice without any chat change.
        if (!GameLocale.Instance.Messages.TryFormat(textId, parameters, out var color, out var text))
            return;

        _world.Chat.AddMessage(color, text);
        _scheduleChatUiRefresh();
    }

    /// <summary>Combat notice template lookup batch (<c>msl</c>).</summary>
    private void OnMsl(string[] buffer)
    {
        // Reads triplets (id, color, template) starting at field 1. An invalid id, or a color
        // outside the byte range, skips only that triplet. A trailing incomplete triplet is
        // ignored: with 8 fields, triplets start at 1 and 4, and field 7 is left unread.
        for (var i = 1; i + 2 < buffer.Length; i += 3)
        {
            if (!int.TryParse(buffer[i], out var id) || !byte.TryParse(buffer[i + 1], out var color))
                continue;

            GameLocale.Instance.Messages.AddOrUpdate(id, color, buffer[i + 2]);
        }
    }

    private void OnRcity(string[] buffer)
    {
        if (!BornCityInfo.TryParse(buffer, out var cityInfo))
            return;

        _world.SetBornCityInfo(cityInfo);
    }

    private void OnRbl(string[] buffer)
    {
        _world.ApplyBornCityCloneHints(buffer);
    }

    private void OnDw(string[] buffer)
    {
        if (buffer.Length < 3)
            return;

        // Both values are kept as raw strings; they are not parsed.
        _world.SetDeathSearchPartyInfo(new DeathSearchPartyInfo
        {
            FreeUsesRemaining = buffer[1],
            NextUseCost = buffer[2],
        });
    }

    private void OnTc(string[] buffer)
    {
        if (buffer.Length < 2 || !int.TryParse(buffer[1], out var locationId))
        {
            return;
        }

        _world.SetCorpseLocationId(locationId);
    }

    /// <summary>
    /// Must run once before packets are dispatched. It wires in the state and the callbacks first,
    /// then registers the handlers, so that no handler can see an unset field.
    /// </summary>
    public void Configure(
        WorldState world,
        CommandRouter router,
        Action enterWorldCallback,
        Action scheduleInventoryUiRefresh,
        Action scheduleChatUiRefresh,
        Action schedulePlayerUiRefresh,
        Action scheduleEntitiesUiRefresh,
        Action scheduleShopUiRefresh,
        Action scheduleInnUiRefresh,
        Action scheduleGuildTreeUiRefresh)
    {
        _world = world;
        _router = router;
        _enterWorldCallback = enterWorldCallback;
        _scheduleInventoryUiRefresh = scheduleInventoryUiRefresh;
        _scheduleChatUiRefresh = scheduleChatUiRefresh;
        _schedulePlayerUiRefresh = schedulePlayerUiRefresh;
        _scheduleEntitiesUiRefresh = scheduleEntitiesUiRefresh;
        _scheduleShopUiRefresh = scheduleShopUiRefresh;
        _scheduleInnUiRefresh = scheduleInnUiRefresh;
        _scheduleGuildTreeUiRefresh = scheduleGuildTreeUiRefresh;

        _router.Register("sti", OnSti);
        _router.Register("loc", OnLoc);
        _router.Register("li", OnLi);
        _router.Register("hp", OnHp);
        _router.Register("exp", OnExp);
        _router.Register("sts", OnSts);
        _router.Register("pss", OnPss);
        _router.Register("ds", OnDrawState);
        _router.Register("prot1", OnProtectTarget);
        _router.Register("prot2", OnProtectedBy);
        _router.Register("trgt", OnGroupTarget);
        _router.Register("gcr", OnGcr);
        _router.Register("glvl", OnGlvl);
        _router.Register("l$", OnCurrencyList);
        _router.Register("w$", OnCurrencyValues);
        _router.Register("ng", OnNg);
        _router.Register("war", OnWar);
        _router.Register("msg", OnMsg);
        _router.Register("mes", OnMes);
        _router.Register("msl", OnMsl);
        _router.Register("t", OnTick);
        _router.Register("omg", OnOmg);
        _router.Register("lf", OnLf);
        _router.Register("la", OnLa);
        _router.Register("lu", OnLu);
        _router.Register("ld", OnLd);
        _router.Register("kinf", OnKinf);
        _router.Register("fcw", OnFcw);
        _router.Register("ii", OnIi);
        _router.Register("inv", OnInv);
        _router.Register("eq", OnEq);
        _router.Register("pr", OnPr);
        _router.Register("wg", OnWg);
        _router.Register("inu", OnInu);
        _router.Register("tl", OnTl);
        _router.Register("gtr", OnGtr);
        _router.Register("sq", OnSq);
        _router.Register("q", OnQ);
        _router.Register("lq", OnLq);
        _router.Register("cq", OnCq);
        _router.Register("qft", OnQft);
        _router.Register("im", OnIm);
        _router.Register("qli", OnQli);
        _router.Register("ml", OnMl);
        _router.Register("mi", OnMi);
        _router.Register("cm", OnCm);
        _router.Register("mb", OnMb);
        _router.Register("a", OnAffectAdd);
        _router.Register("d", OnAffectRemove);
        _router.Register("ms", OnEntityAffects);
        _router.Register("rcity", OnRcity);
        _router.Register("rbl", OnRbl);
        _router.Register("sinf", OnSinf);
        _router.Register("psi", OnPsi);
        _router.Register("inn", OnInn);
        _router.Register("kinn", OnKinn);
        _router.Register("gps", OnGps);
        _router.Register("dw", OnDw);
        _router.Register("tc", OnTc);
        _router.Register("cap", OnCap);
        _router.Register("fcap", OnFcap);
        _router.Register("pcap", OnPcap);
        _router.Register("rgd", OnRgd);
        // Tags with no registered handler go to OnDefault, which only reports a debug line.
        _router.RegisterDefaults(OnDefault);

        RegisterGuildHandlers();
        RegisterPetHandlers();
    }

    private void OnDefault(string[] buffer)
    {
        // Reports the tag and the argument count; for example ["xyz","a","b"] gives "xyz (2)".
        _router.ReportDebug($"{buffer[0]} ({buffer.Length - 1})");
    }

    private static bool ParseBool(string value)
    {
        // Only "1" or "true" (any case) count as true; "yes", "2" or "" are false.
        return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static uint ParseUInt(string value)
    {
        // Failed parsing returns 0, so a malformed field cannot be told apart from a real 0.
        // ParseInt below follows the same rule.
        return uint.TryParse(value, out var n) ? n : 0U;
    }

    private static int ParseInt(string value)
    {
        return int.TryParse(value, out var n) ? n : 0;
    }

    private void OnCurrencyList(string[] buffer)
    {
        // Item requests and the refresh happen only when the catalog accepted the list.
        if (!_world.CurrencyCatalog.TryApplyListPacket(buffer))
        {
            return;
        }

        foreach (var catalogEntry in _world.CurrencyCatalog.All.Values)
        {
            // Catalog entries with ItemId 0 have no item to look up; the others are requested with
            // modifier 0.
            if (catalogEntry.ItemId > 0)
            {
                _world.Items.GetOrRequest(catalogEntry.ItemId, 0);
            }
        }

        _schedulePlayerUiRefresh();
    }

    private void OnCurrencyValues(string[] buffer)
    {
        if (!_world.CurrencyCatalog.TryApplyValuePacket(buffer))
        {
            return;
        }

        _schedulePlayerUiRefresh();
    }

    private void OnWar(string[] buffer)
    {
        // Statuses 1 and 4 mean in combat; any other value, including a missing or bad field,
        // clears combat.
        var warStatus = buffer.Length > 1 && int.TryParse(buffer[1], out var parsed) ? parsed : 0;
        _world.SetInCombat(warStatus == 1 || warStatus == 4);
    }

    private void OnPss(string[] buffer)
    {
        // The entity list is rebuilt from scratch, so a packet without a count still empties it
        // and refreshes the UI.
        _world.Entities.Clear();
        if (buffer.Length < 2)
        {
            _scheduleEntitiesUiRefresh();
            return;
        }

        // Each entity takes 23 fields starting at index 2. The parse count is capped by what
        // EntityBrief says the buffer can hold; for example, a declared 3 needs 71 fields.
        var declaredCount = int.TryParse(buffer[1], out var parsed) ? parsed : 0;
        var maxBriefs = EntityBrief.GetMaxEntityCount(buffer);
        var count = Math.Min(declaredCount, maxBriefs);

        // A short buffer only produces a debug report; parsing still goes on up to the capped
        // count.
        if (declaredCount > 0 && buffer.Length < 2 + declaredCount * 23)
        {
            _router.ReportDebug(GameLocale.TrFormat(
                "DEBUG_PSS_FIELDS",
                2 + declaredCount * 23,
                buffer.Length,
                declaredCount));
        }

        for (var i = 0; i < count; i++)
        {
            var entity = EntityBrief.TryParseFromPss(buffer, 2 + i * 23);
            // Entries that fail to parse are skipped, not stored as null.
            if (entity != null)
            {
                _world.Entities.Add(entity);
            }
        }

        // Selection, attack target and summoned pets are re-synced only after the list is
        // complete, so they never check against a partial list.
        _world.SyncSelectedEntityFromEntities();
        _world.SyncAttackTargetFromEntities();
        _world.Pets.SyncSummoned(_world.Entities, _world.Player.ID);
        _scheduleEntitiesUiRefresh();
    }

    private void OnTl(string[] buffer)
    {
        var entries = GroundPacketReader.Read(buffer);
        // Item info is requested only when the ground state accepted the packet.
        if (!_world.LocationGround.ApplyPacket(entries, _world.Player.Name))
        {
            return;
        }

        RequestGroundItemInfos(entries);
    }

    private void OnGtr(string[] buffer)
    {
        if (buffer.Length > 1)
        {
            _ = ParseBool(buffer[1]);
        }
    }

    private void RequestGroundItemInfos(IReadOnlyList<GroundEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (entry.Kind == GroundEntryKind.Item)
            {
                // The id is cast to uint and passed with the entry's modifier, so different
                // variants of the same id are requested separately.
                _world.Items.GetOrRequest((uint)entry.Id, entry.Modif);
            }
        }
    }

    private void RegisterGuildHandlers()
    {
        _router.Register("gni", OnGni);
        _router.Register("lni", OnLni);
        _router.Register("gi", OnGi);
        _router.Register("ci", OnCi);
        _router.Register("ginf", OnGinf);
    }

    private void OnGni(string[] buffer)
    {
        _world.GuildTree.ReadNewGuildInfo(buffer);
        _scheduleGuildTreeUiRefresh();
    }

    private void OnLni(string[] buffer)
    {
        var player = _world.Player;
        // The value of currency id 0 is passed to ReadLevelInfo, or 0 when that currency is not in
        // the catalog.
        var orHi = _world.CurrencyCatalog.Find(0)?.Value ?? 0L;
        // Pet progress is set before ReadLevelInfo so the level data is read with the current pet
        // values.
        _world.GuildTree.SetPetGuildProgress(_world.Pets.GuildLessonStart, _world.Pets.ActiveCombatLevel);
        _world.GuildTree.ReadLevelInfo(
            buffer,
            player.Level,
            player.ReligionLevel,
            orHi,
            player.Experience,
            player.ReligionExperience,
            _world.Loc.LocType);
        _scheduleGuildTreeUiRefresh();
    }

    private void OnGi(string[] buffer)
    {
        _world.GuildTree.ReadWarriorList(buffer);
        // The advisor is computed from the freshly read warrior list and the player's race, so it
        // must come after ReadWarriorList.
        _world.GuildTree.ComputeAdvisor(_world.Player.Race);
        _scheduleGuildTreeUiRefresh();
    }

    /// <summary>Religion grade list (<c>ci</c>), not the full guild tree.</summary>
    private void OnCi(string[] buffer)
    {
        _world.GuildTree.ReadReligionList(buffer);
        _scheduleGuildTreeUiRefresh();
    }

    /// <summary>Legacy guild commander state (<c>ginf</c>).</summary>
    private void OnGinf(string[] buffer)
    {
        // The refresh runs only when the legacy info was actually applied.
        if (_world.GuildTree.TryApplyLegacyInfo(buffer, _world.Loc.LocType))
        {
            _scheduleGuildTreeUiRefresh();
        }
    }

    private void OnInn(string[] buffer)
    {
        ApplyInnPacket(buffer, isClanBar: false);
    }

    private void OnKinn(string[] buffer)
    {
        ApplyInnPacket(buffer, isClanBar: true);
    }

    /// <summary>
    /// Shared by the regular inn and the clan bar; the two layouts differ only in metadata size (15
    /// vs 14 fields).
    /// </summary>
    private void ApplyInnPacket(string[] buffer, bool isClanBar)
    {
        _world.Items.BeginUpdate();
        try
        {
            var metaSize = isClanBar ? 14 : 15;
            if (!_world.Inn.TryApplyPacket(buffer, isClanBar, metaSize))
            {
                // Returning inside try still runs EndUpdate, but it skips the inn refresh.
                return;
            }
        }
        finally
        {
            _world.Items.EndUpdate();
        }
        _scheduleInnUiRefresh();
    }

    private void OnIi(string[] buffer)
    {
        _world.Items.ReadFromServer(buffer);
    }

    private void OnInv(string[] buffer)
    {
        WithInventoryUpdate(() =>
        {
            _world.Inventory.ApplyInventoryPacket(buffer);
        });
    }

    private void OnEq(string[] buffer)
    {
        WithInventoryUpdate(() =>
        {
            _world.Inventory.ApplyEquipmentPacket(buffer);
        });
    }

    private void OnPr(string[] buffer)
    {
        _world.Flowers.ApplyPacket(buffer);
    }

    private void OnPcap(string[] buffer)
    {
        var bonus = buffer.Length > 1 ? ParseInt(buffer[1]) : 0;
        _world.Flowers.SetBonusPercent(bonus);
    }

    private void OnWg(string[] buffer)
    {
        _world.Inventory.ApplyWeightPacket(buffer);
        _scheduleInventoryUiRefresh();
    }

    private void OnInu(string[] buffer)
    {
        // Needs at least six fields with numeric bag, id, class, count and endurance; otherwise
        // the update is dropped.
        if (buffer.Length < 6
            || !int.TryParse(buffer[1], out var bagNum)
            || !uint.TryParse(buffer[2], out var id)
            || !int.TryParse(buffer[3], out var thingClass)
            || !uint.TryParse(buffer[4], out var num)
            || !uint.TryParse(buffer[5], out var endurance))
        {
            return;
        }

        // The optional field 6 is the modifier and defaults to 0.
        var modif = buffer.Length >= 7 ? (uint)ParseUInt(buffer[6]) : 0U;
        if (!_world.Inventory.TryApplyCellUpdate(bagNum, id, thingClass, num, endurance, modif))
        {
            return;
        }

        _world.Items.BeginUpdate();
        try
        {
            // Cells below 12 index Equipment; higher numbers map into Bags offset by 12, so bagNum
            // 14 reads Bags[2].
            var stack = bagNum < 12
                ? _world.Inventory.Equipment[bagNum]
                : _world.Inventory.Bags[bagNum - 12];
            _world.Items.RequestImageForStack(stack);
        }
        finally
        {
            _world.Items.EndUpdate();
        }

        _scheduleInventoryUiRefresh();
    }

    /// <summary>
    /// Runs the inventory change and requests images for the whole inventory inside one update
    /// bracket. The refresh comes after EndUpdate and is reached only if the action completes
    /// without throwing.
    /// </summary>
    private void WithInventoryUpdate(Action action)
    {
        _world.Items.BeginUpdate();
        try
        {
            action();
            _world.Items.RequestImagesForInventory(_world.Inventory);
        }
        finally
        {
            _world.Items.EndUpdate();
        }

        _scheduleInventoryUiRefresh();
    }

    private void OnLoc(string[] buffer)
    {
        if (!TryReadLocPacket(buffer, out var loc))
        {
            return;
        }

        // A consumed pending map-info request means this packet answers a map lookup. In that case
        // only the map cache is filled, and the player's current location stays unchanged.
        if (GameSession.Instance.ConsumePendingMapInfoRequest(loc.ID))
        {
            ReadRegionFromShortLoc(buffer, loc);
            _world.Map.ReadShortLoc(loc);
            return;
        }

        // Otherwise the player entered a new location. Outstanding map lookups are discarded, and
        // the region, the extras, the map, the current location and the ground state are updated
        // in that order.
        GameSession.Instance.ClearPendingMapInfoRequests();
        ReadRegionFromFullLoc(buffer, loc);
        ReadCurrentLocExtras(buffer);
        _world.Map.ReadLocation(loc);
        // The location is copied before the changed event is raised, so listeners see the new
        // location.
        _world.Loc.CopyFrom(loc);
        _world.LocationGround.OnLocationEntered();
        _world.SetMoveBlocked(false);
        _world.RaiseLocationChanged();
    }

    private void OnLi(string[] buffer)
    {
        if (!TryReadLocPacket(buffer, out var loc))
        {
            return;
        }

        // The return value is ignored: short info is stored in the map whether or not it was
        // requested.
        GameSession.Instance.ConsumePendingMapInfoRequest(loc.ID);

        ReadRegionFromShortLoc(buffer, loc);
        _world.Map.ReadShortLoc(loc);
    }

    private void ReadCurrentLocExtras(string[] buffer)
    {
        // Field 16 counts as a save zone unless it is missing, blank, "false" or "0"; for example
        // "2" is true.
        _world.SaveZone = buffer.Length > 16 && !string.IsNullOrWhiteSpace(buffer[16])
                          && !buffer[16].Equals("false", StringComparison.OrdinalIgnoreCase)
                          && buffer[16] != "0";
        // Field 19 marks a building unless it is missing, blank or "0".
        _world.HasBuilding = buffer.Length > 19 && !string.IsNullOrWhiteSpace(buffer[19]) && buffer[19] != "0";
    }

    private void ReadRegionFromFullLoc(string[] buffer, TDSLoc loc)
    {
        // Fills the shared CurrentRegion; when the packet carries no positive region id, the
        // location's RegionID is used instead.
        _world.CurrentRegion.ReadFullLocPacket(buffer);
        if (_world.CurrentRegion.ID <= 0)
        {
            _world.CurrentRegion.ID = loc.RegionID;
        }

        _world.Map.StoreRegion(_world.CurrentRegion);
    }

    private void ReadRegionFromShortLoc(string[] buffer, TDSLoc loc)
    {
        // Uses a fresh region object so that storing a looked-up region does not overwrite
        // CurrentRegion.
        var region = new TDSRegionInfo();
        region.ReadShortLocPacket(buffer);
        if (region.ID <= 0)
        {
            region.ID = loc.RegionID;
        }

        _world.Map.StoreRegion(region);
    }

    private void OnNg(string[] movePtr)
    {
        // A rejected move unblocks movement, raises the movement event and tells the session the
        // map route failed.
        _world.SetMoveBlocked(false);
        _world.RaiseMovementStateChanged();
        GameSession.Instance.NotifyMapRouteMoveRejected();
    }

    private bool TryReadLocPacket(string[] buffer, out TDSLoc loc)
    {
        loc = new TDSLoc();
        if (loc.ReadLocPacket(buffer))
        {
            return true;
        }

        // On a parse failure, a numeric field 1 still cancels the pending map request for that id,
        // so the request does not stay outstanding.
        if (buffer.Length > 1 && int.TryParse(buffer[1], out var servedLocationId))
        {
            GameSession.Instance.AbandonPendingMapInfoRequest(servedLocationId);
        }

        return false;
    }

    private void OnMi(string[] buffer)
    {
        if (!_world.Magics.ApplyMagicListPacket(buffer))
        {
            return;
        }

        // The affect catalog is bound only after a successful list parse.
        _world.Magics.BindAffectCatalog(_world.Affects);
    }

    private void OnCm(string[] buffer)
    {
        _world.Magics.ApplyMagicLevelPacket(buffer);
    }

    private void OnMb(string[] buffer)
    {
        if (buffer.Length < 2)
        {
            return;
        }

        _world.Magics.SetAutoMagicId(ParseUInt(buffer[1]));
    }

    private void OnAffectAdd(string[] buffer)
    {
        if (buffer.Length < 2)
        {
            return;
        }

        var affectId = ParseUInt(buffer[1]);
        // Id 0 is not a valid affect, so the packet is ignored.
        if (affectId == 0)
        {
            return;
        }

        // A missing caption becomes "" and a missing remaining time becomes 0.
        var caption = buffer.Length > 2 ? buffer[2] : "";
        var remaining = buffer.Length > 3 ? ParseInt(buffer[3]) : 0;

        // The magic caption is bound as the affect name before the affect is stored, so the active
        // list can use that name.
        BindAffectName(affectId);
        _world.Affects.RequestImage(affectId);
        _world.ActiveAffects.AddOrUpdate(affectId, caption, remaining);
    }

    private void OnAffectRemove(string[] buffer)
    {
        if (buffer.Length < 2)
        {
            return;
        }

        var affectId = ParseUInt(buffer[1]);
        if (affectId == 0)
        {
            return;
        }

        _world.ActiveAffects.Remove(affectId);
    }

    private void OnEntityAffects(string[] buffer)
    {
        _world.EntityAffects.ApplyMsPacket(buffer, _world.Affects, _world.Magics);
    }

    private void BindAffectName(uint id)
    {
        var magic = _world.Magics.FindById(id);
        // Binds nothing when no magic has this id or its caption is blank.
        if (magic == null || string.IsNullOrWhiteSpace(magic.Caption))
        {
            return;
        }

        _world.Affects.BindMagicName(id, magic.Caption);
    }

    private void RegisterPetHandlers()
    {
        _router.Register("fpi", OnFpi);
        _router.Register("swf", OnSwf);
        _router.Register("fee", OnFee);
        _router.Register("shf", OnShf);
        _router.Register("fex", OnFex);
    }

    private void OnFpi(string[] buffer)
    {
        // The pet store is tied to the current account and character before the list is applied.
        _world.Pets.EnsureCharacter(_world.AccountLogin, _world.Player.ID);
        _world.Pets.ApplyList(buffer);
    }

    private void OnSwf(string[] buffer)
    {
        _world.Pets.ApplyActive(buffer);
    }

    private void OnFee(string[] buffer)
    {
        _world.Pets.ApplyEnergy(buffer);
    }

    private void OnShf(string[] buffer)
    {
        _world.Pets.ApplyFamily(buffer);
    }

    private void OnFex(string[] buffer)
    {
        // A missing or invalid pet id or experience value becomes 0.
        var petId = buffer.Length > 1 && int.TryParse(buffer[1], out var id) ? id : 0;
        var modExp = buffer.Length > 2 && int.TryParse(buffer[2], out var exp) ? exp : 0;
        _world.Pets.ApplyActiveExp(petId, modExp);
    }

    private void OnLf(string[] buffer)
    {
        // Packets with fewer than 2 fields skip the list, but they still mark loading finished and
        // enter the world.
        if (buffer.Length >= 2)
        {
            var ownPlayerId = (uint)_world.Player.ID;
            var stored = _world.OnlinePlayers.ReadFullList(buffer, ownPlayerId, _world.Clans);
            // The layout is parsed again here only to report the stride and entry count in the
            // debug line.
            OnlinePlayerListParser.TryReadListExLayout(buffer, out var strideUsed, out var choiceCount);
            _router.ReportDebug($"lf: fields={buffer.Length} hdr={buffer[1]} stride={strideUsed} entries={choiceCount} stored={stored}");
        }

        _world.IsLoadFinished = true;
        _enterWorldCallback?.Invoke();
    }

    private void OnLa(string[] buffer)
    {
        ApplyPlayerListDelta(buffer, withName: true);
    }

    private void OnLu(string[] buffer)
    {
        ApplyPlayerListDelta(buffer, withName: false);
    }

    private void ApplyPlayerListDelta(string[] buffer, bool withName)
    {
        var ownPlayerId = (uint)_world.Player.ID;
        // The first variant includes names and the second does not; both skip updating the
        // player's own entry using the own player id.
        _world.OnlinePlayers.AddOrUpdate(buffer, withName, 1, ownPlayerId, _world.Clans);
    }

    private void OnLd(string[] buffer)
    {
        _world.OnlinePlayers.Remove(buffer);
    }

    private void OnKinf(string[] buffer)
    {
        _world.Clans.ReadInfo(buffer);
        // Clan war flags are re-applied to online players whenever clan info or war data changes.
        _world.OnlinePlayers.ApplyClanWarFlags(_world.Clans);
    }

    private void OnFcw(string[] buffer)
    {
        _world.Clans.ReadWars(buffer);
        _world.OnlinePlayers.ApplyClanWarFlags(_world.Clans);
    }

    private void OnSti(string[] buffer)
    {
        if (!_world.Player.ReadPlayerInfo(buffer))
        {
            return;
        }

        // Once the player info is read, its id is passed to the online list and the item restart
        // time is passed to the item catalog.
        _world.OnlinePlayers.ApplyOwnPlayerId((uint)_world.Player.ID);
        _world.Items.SetLastInfoTime(_world.Player.ItemRestartTime);
        _schedulePlayerUiRefresh();
    }

    private void OnHp(string[] buffer)
    {
        if (_world.Player.ReadPlayerHMEG(buffer))
        {
            _schedulePlayerUiRefresh();
        }
    }

    private void OnSts(string[] buffer)
    {
        if (_world.Player.ReadServerStats(buffer, out var raceId))
        {
            _schedulePlayerUiRefresh();
            return;
        }

        // When the stats fail to apply, a non-negative out value is only reported as debug.
        if (raceId >= 0)
        {
            _router.ReportDebug($"sts ver {raceId}");
        }
    }

    private void OnExp(string[] buffer)
    {
        if (_world.Player.ReadPlayerExp(buffer))
        {
            _schedulePlayerUiRefresh();
        }
    }

    private void OnGcr(string[] buffer)
    {
        // Needs a flag and a leader id. A leader id of 0 means no group, so the group target is
        // cleared.
        if (buffer.Length < 3)
        {
            return;
        }

        _world.Player.IsGroupLeader = ParseBool(buffer[1]);
        _world.Player.GroupLeaderId = ParseUInt(buffer[2]);
        if (_world.Player.GroupLeaderId == 0)
        {
            _world.SetGroupTargetId(0);
        }
        _schedulePlayerUiRefresh();
    }

    private void OnGlvl(string[] buffer)
    {
        // Needs 10 fields; field 10 (open) is optional and keeps its previous value when it is
        // absent.
        if (buffer.Length < 10)
        {
            return;
        }

        _world.Player.GroupLeaderId = ParseUInt(buffer[1]);
        // The player is leader only when the player's own id is positive and equals the leader id.
        // For example, id 42 with field 1 "42" makes the player leader.
        _world.Player.IsGroupLeader = _world.Player.ID > 0 && (int)_world.Player.GroupLeaderId == _world.Player.ID;
        if (_world.Player.GroupLeaderId == 0)
        {
            _world.SetGroupTargetId(0);
        }
        _world.Group.MinLevel = ParseInt(buffer[2]);
        _world.Group.MaxLevel = ParseInt(buffer[3]);
        _world.Group.AllowNeutral = ParseBool(buffer[4]);
        _world.Group.AllowSun = ParseBool(buffer[5]);
        _world.Group.AllowMoon = ParseBool(buffer[6]);
        _world.Group.AllowOrder = ParseBool(buffer[7]);
        _world.Group.AllowChaos = ParseBool(buffer[8]);
        _world.Group.ClanType = ParseInt(buffer[9]);
        if (buffer.Length > 10)
        {
            _world.Group.IsOpen = ParseBool(buffer[10]);
        }

        _schedulePlayerUiRefresh();
    }

    private void OnSq(string[] buffer)
    {
        _world.Quests.ApplyPacket(buffer, QuestPacketKind.Full, at3: true);
    }

    private void OnQ(string[] buffer)
    {
        _world.Quests.ApplyPacket(buffer, QuestPacketKind.Full, at3: false);
    }

    private void OnLq(string[] buffer)
    {
        _world.Quests.ApplyPacket(buffer, QuestPacketKind.Short, at3: false);
    }

    private void OnCq(string[] buffer)
    {
        _world.Quests.ApplyPacket(buffer, QuestPacketKind.Change, at3: false);
    }

    private void OnQft(string[] buffer)
    {
        // With 3 or more fields: a localized title built from field 1, a body from field 2 onward,
        // and the finish modal. With exactly 2 fields: only a body from field 1 and no modal. With
        // fewer fields nothing is shown.
        if (buffer.Length > 2)
        {
            var title = GameLocale.Tr("QUEST_FINISHED").Replace("{0}", buffer[1]);
            _world.Quests.PublishNotice(title, JoinFields(buffer, 2), showQuestFinishModal: true);
        }
        else if (buffer.Length > 1)
        {
            _world.Quests.PublishNotice("", JoinFields(buffer, 1), showQuestFinishModal: false);
        }
    }

    private void OnIm(string[] buffer)
    {
        var message = JoinFields(buffer, 1);
        if (message.Length == 0)
        {
            return;
        }

        _world.Quests.PublishNotice("", message, showQuestFinishModal: false);
    }

    /// <summary>
    /// Joins fields from start with \x01 separators; one field is returned as-is and none gives "".
    /// For example ["im","a","b"] with start 1 gives "a\x01b".
    /// </summary>
    private static string JoinFields(string[] buffer, int start)
    {
        if (buffer.Length <= start)
        {
            return "";
        }

        return buffer.Length == start + 1 ? buffer[start] : string.Join("\x01", buffer[start..]);
    }

    private void OnQli(string[] buffer)
    {
        var choices = new List<QuestOfferChoice>();
        // Reads (quest id, text) pairs from field 1; a zero or non-numeric id skips its pair. The
        // list is published even when it is empty.
        for (var i = 1; i + 1 < buffer.Length; i += 2)
        {
            if (uint.TryParse(buffer[i], out var questId) && questId != 0)
            {
                choices.Add(new QuestOfferChoice(questId, buffer[i + 1]));
            }
        }

        _world.Quests.PublishChoices(choices);
    }

    private void OnMl(string[] buffer)
    {
        var loc = _world.Loc;
        _world.Bulletin.TryApplyPacket(buffer, loc.LocType, loc.Name);
    }

    private void OnRgd(string[] buffer)
    {
        if (buffer.Length < 5)
        {
            return;
        }

        _world.RaiseRegionDossier(buffer);
    }

    private void OnTick(string[] buffer)
    {
        var tickPayload = buffer.Length > 1 ? buffer[1] : "";
        _world.LastTick = tickPayload;
        // Every tick lowers remaining affect time by 2.
        _world.ActiveAffects.DecRemaining(2);
        // LastTick stores the raw payload even when it is not numeric; item info requests are
        // flushed only for a numeric tick.
        _world.RaiseTickReceived(tickPayload);
        if (uint.TryParse(tickPayload, out var serverTickTime))
        {
            GameSession.Instance.FlushItemInfoRequests(serverTickTime);
        }
    }

    private void OnOmg(string[] buffer)
    {
        if (buffer.Length < 3)
        {
            return;
        }

        // Only the exact string "1" in field 2 counts as true.
        _world.ApplyOmgStatus(buffer[1], buffer[2] == "1");
    }

    private void OnSinf(string[] buffer)
    {
        _world.Items.BeginUpdate();
        try
        {
            // EndUpdate always runs in the finally block; the shop refresh happens only after a
            // successful apply.
            if (!_world.Shop.TryApplyRegularShopPacket(buffer, _world.Items, _world.Loc.LocType))
            {
                return;
            }
        }
        finally
        {
            _world.Items.EndUpdate();
        }

        _scheduleShopUiRefresh();
    }

    private void OnPsi(string[] buffer)
    {
        _world.Items.BeginUpdate();
        try
        {
            if (!_world.Shop.TryApplyPrivateShopPacket(buffer, _world.Items))
            {
                return;
            }
        }
        finally
        {
            _world.Items.EndUpdate();
        }

        _scheduleShopUiRefresh();
    }

    private void OnGps(string[] buffer)
    {
        // Pending choices are set only when at least one choice is available.
        if (!TryParsePrivateShopChoices(buffer, out var choices, out var singleIndex))
        {
            return;
        }

        GameSession.Instance.SetPendingPrivateShopChoices(choices, singleIndex);
        _scheduleShopUiRefresh();
    }

    /// <summary>
    /// Reads five slots of three fields (id, building type, name), where slot i starts at field
    /// 3i+1. A slot without all three fields stays default. For example, with 10 fields slots 0 to
    /// 2 are read and slots 3 and 4 are default.
    /// </summary>
    private static bool TryParsePrivateShopChoices(
        string[] buffer,
        out PrivateShopChoice[] choices,
        out int singleIndex)
    {
        choices = new PrivateShopChoice[5];
        singleIndex = -1;
        var availableCount = 0;
        var firstAvailable = -1;

        for (var i = 0; i < 5; i++)
        {
            var offset = i * 3 + 1;
            if (offset + 2 >= buffer.Length)
            {
                choices[i] = default;
                continue;
            }

            var choice = new PrivateShopChoice
            {
                Id = buffer[offset],
                BuildingType = int.TryParse(buffer[offset + 1], out var building) ? building : 0,
                Name = buffer[offset + 2],
            };
            choices[i] = choice;
            if (choice.IsAvailable)
            {
                availableCount++;
                if (firstAvailable < 0)
                {
                    firstAvailable = i;
                }
            }
        }

        if (availableCount == 0)
        {
            return false;
        }

        // singleIndex is the only available slot when exactly one is available, and -1 otherwise.
        singleIndex = availableCount == 1 ? firstAvailable : -1;
        return true;
    }
}
