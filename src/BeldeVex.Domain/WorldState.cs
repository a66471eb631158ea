/*
 * Holds the client's game-session state in one object (player, location, entities, chat, items,
 * currencies, affects, social lists and dialog states) and exposes change events for the UI. Other
 * code writes through internal setters and the Set and Raise methods; most Set methods compare
 * first and stay silent when the value is unchanged. Sub-objects exposed as get-only properties
 * are reset in place by Reset, so references and subscriptions to them stay attached to live
 * objects, while Player, Loc, CurrentRegion and Chat are replaced with new instances. Relation
 * modes are loaded lazily per character key and feed nick coloring through NickColorRevision.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Items;
using BeldeVex.Map;
using BeldeVex.Network;
using BeldeVex.Storage;

namespace BeldeVex.Domain
{
    /// <summary>
    /// Selection and attack target are tracked by EntityIdentity rather than by reference, so they
    /// survive the Entities list being rebuilt; the Sync methods re-match them against the current
    /// list.
    /// </summary>
    public sealed class WorldState
    {
        /// <summary>
        /// Reset replaces this with a new instance, so a reference kept elsewhere stops reflecting
        /// the session; read it through the property.
        /// </summary>
        public TPlayerInfo Player { get; private set; } = new();
        public TDSLoc Loc { get; private set; } = new();
        public TDSRegionInfo CurrentRegion { get; private set; } = new();
        /// <summary>
        /// Cleared on Reset and refilled elsewhere; SetPlayerDrawState also writes into its entries
        /// by Pers_id.
        /// </summary>
        public List<EntityBrief> Entities { get; } = new();
        /// <summary>
        /// May point at an object that is no longer in Entities until
        /// SyncSelectedEntityFromEntities swaps in the current object with the same identity.
        /// </summary>
        public EntityBrief SelectedEntity { get; private set; }
        /// <summary>
        /// Replaced by a new ChatLog on Reset, like Player, so cached references go stale.
        /// </summary>
        public ChatLog Chat { get; private set; } = new();
        public DSMap Map { get; } = new();
        public ItemCatalog Items { get; } = new();
        public PlayerInventory Inventory { get; } = new();
        public PlayerCurrencyValues Currencies { get; } = new();
        public CurrencyCatalog CurrencyCatalog { get; } = new();
        public AffectCatalog Affects { get; } = new();
        public PlayerAffectList ActiveAffects { get; } = new();
        /// <summary>Активные эффекты сущностей по Pers_id.</summary>
        public EntityAffectRegistry EntityAffects { get; } = new();
        public GroupSettings Group { get; } = new();
        public PlayerFlowers Flowers { get; } = new();
        public PlayerQuestList Quests { get; } = new();
        public PlayerMagicList Magics { get; } = new();
        public OnlinePlayerList OnlinePlayers { get; } = new();
        /// <summary>Режимы ников персонажа (Избранные / Враги / Игнор).</summary>
        public PlayerRelationBook Relations { get; } = new();
        /// <summary>
        /// Key of the character whose relations are loaded into Relations; empty means nothing
        /// loaded, and SetPlayerRelation refuses to write while it stays empty.
        /// </summary>
        private string _relationsCharacterKey = "";

        /// <summary>Версия для кэша окрашивания ников в чат; +1 при смене режимов Избранные/Враги/Игнор.</summary>
        public int NickColorRevision { get; private set; }

        /// <summary>Кланы игроков и иконки клановой плитки.</summary>
        public ClanRegistry Clans { get; } = new();

        /// <summary>Выбранный получатель / InstID в панели ввода чата.</summary>
        public ChatComposeSelection Compose { get; } = new();

        public LocationGround LocationGround { get; } = new();
        public ShopState Shop { get; } = new();
        public InnState Inn { get; } = new();
        public BulletinBoardState Bulletin { get; } = new();
        public GuildTreeState GuildTree { get; } = new();
        public PlayerPetBook Pets { get; } = new();
        public string AccountLogin { get; set; } = "";
        public string LastTick { get; set; } = "";
        public ChatReportWindow ChatReports { get; } = new();
        public bool IsLoadFinished { get; set; }
        public bool HasEnteredWorld { get; set; }
        /// <summary>Город рождения + клоны (pckBornCityInfo); null до AC_PCK_BORN_CITY_INFO.</summary>
        public BornCityInfo BornCity { get; private set; }
        /// <summary>Локация трупа (pck_task_CorpseLocationID); 0 — не смерть.</summary>
        public int CorpseLocationId { get; private set; }
        /// <summary>Интрига 23.1: <c>pckAvatarsMarks[32]</c> Штурмовик «Погоня».</summary>
        public DeathSearchPartyInfo? DeathSearchParty { get; private set; }

        /// <summary>
        /// No event accompanies changes to SaveZone or HasBuilding; Reset clears both.
        /// </summary>
        public bool SaveZone { get; internal set; }
        public bool HasBuilding { get; internal set; }
        /// <summary>
        /// Жёсткий блок перемещения: розовый флаг (<c>_menu_map_pink_flag</c>,
        /// бит 7 Fl_Pk_Status) либо иное БревноВСерединеСтрелки.
        /// </summary>
        public bool MoveBlocked { get; private set; }
        /// <summary>В бою (статус 2.3 PlayerStatusLine).</summary>
        public bool InCombat { get; private set; }
        /// <summary>Статус 7: в игре запрещено говорить (GetAvatarSilenced).</summary>
        public bool IsSilenced { get; private set; }
        /// <summary>Удалённый выбор боевого спутника на сервере (<c>Avatar_Mark_Type.Group_Target_Mark</c>).</summary>
        public int GroupTargetId { get; private set; }

        /// <summary>
        /// Идентичность цели атаки по индикатору «Статус» оверфлоу-панели
        /// (<c>TPlayerActionPanel.pas:254</c>: <c>pActionPanel.Target := pEntityInfo</c>).
        /// Ссылка на <see cref="EntityBrief"/> не сохраняется: список сущностей
        /// пересобирается с нуля на каждой позиционной поставке.
        /// </summary>
        public EntityIdentity AttackTargetIdentity { get; private set; }
        /// <summary>Целеуказания: защита в бою/отдыхе или выбор боевого спутника.</summary>
        public event Action AvatarMarksChanged;

        /// <summary>Установить цель атаки по сущности (или сбросить, передав null).</summary>
        public void SetAttackTarget(EntityBrief entity)
        {
            // Null maps to the default identity, the same value SetInCombat and Reset use to clear
            // the target.
            var identity = entity == null ? default : EntityIdentity.From(entity);
            // Comparing identities rather than references avoids a CombatStateChanged event when
            // the same entity arrives as a new object after a list rebuild.
            if (AttackTargetIdentity == identity)
                return;
            AttackTargetIdentity = identity;
            RaiseCombatStateChanged();
        }

        public void SetInCombat(bool inCombat)
        {
            // Leaving combat must also clear a stale target. Example: InCombat is false but a
            // valid target remains, and SetInCombat(false) is called; the early return is skipped,
            // leftCombat is false, the target is cleared and CombatStateChanged fires. Calling
            // SetInCombat(true) while already in combat returns at once.
            var attackIndicatorCleared = !inCombat && AttackTargetIdentity.IsValid;
            if (InCombat == inCombat && !attackIndicatorCleared)
                return;

            var leftCombat = InCombat && !inCombat;
            InCombat = inCombat;
            if (!inCombat)
            {
                // вне боя цель атаки сбрасывается
                AttackTargetIdentity = default;
            }

            // ArmSwitchLock runs only on a real true-to-false transition, not when an
            // out-of-combat call merely clears a leftover target.
            if (leftCombat)
                Pets.ArmSwitchLock();

            RaiseCombatStateChanged();
        }
        /// <summary>Выровнять цель атаки по актуальному списку сущностей (после пакета позиций).</summary>
        public void SyncAttackTargetFromEntities()
        {
            // Unlike SyncSelectedEntityFromEntities, a target missing from the list is kept and no
            // event is raised.
            if (!AttackTargetIdentity.IsValid)
                return;
            foreach (var entity in Entities)
            {
                if (EntityIdentity.From(entity) == AttackTargetIdentity)
                {
                    AttackTargetIdentity = EntityIdentity.From(entity);
                    return;
                }
            }
        }

        public void SetGroupTargetId(int persId)
        {
            // AvatarMarksChanged fires only when the id changes; 0 is the value Reset restores.
            if (GroupTargetId == persId)
                return;
            GroupTargetId = persId;
            AvatarMarksChanged?.Invoke();
        }

        /// <summary>Ожидание ответа на pckXY, страничный переход и смерть игроков — <see cref="MoveBlocked"/>.</summary>
        public void SetMoveBlocked(bool blocked)
        {
            // Raises MovementStateChanged directly, with the same effect as
            // RaiseMovementStateChanged, and only on an actual change.
            if (MoveBlocked == blocked)
                return;
            MoveBlocked = blocked;
            MovementStateChanged?.Invoke();
        }

        public event Action PlayerChanged;
        public event Action LocationChanged;
        public event Action MovementStateChanged;
        public event Action CombatStateChanged;
        public event Action EntitiesChanged;
        public event Action SelectedEntityChanged;
        public event Action ChatChanged;
        public event Action InventoryChanged;
        /// <summary>OmgAttr 15.1.1–15.1.2: кэш предмета обновлён -> узел дерева перестраивается.</summary>
        public event Action<uint, int> ItemInfoChanged;
        /// <summary>pckShopImage/pckTradeImage: подпись NoImages закрепляет ItemImageID.</summary>
        public event Action<uint, int, uint> ItemImageChanged;
        public event Action<uint> ItemTextureAvailable;
        public event Action<uint> AffectTextureAvailable;
        public event Action GroundChanged;
        public event Action ShopChanged;
        public event Action InnChanged;
        public event Action BulletinChanged;
        public event Action GuildTreeChanged;
        public event Action<string> TickReceived;
        public event Action BornCityReceived;
        /// <summary>Интрига 23.1: состав команды погони обновился.</summary>
        public event Action DeathSearchPartyReceived;
        public event Action CorpseLocationChanged;

        public WorldState()
        {
            // OnlinePlayers gets two callbacks: one that loads relations before modes are needed,
            // and Relations.Get for per-nick lookups. Because Relations is get-only and only
            // cleared on Reset, this wiring stays valid for the object's lifetime.
            OnlinePlayers.PrepareModes = EnsureRelationsLoaded;
            OnlinePlayers.LookupMode = Relations.Get;
            OnlinePlayers.MarkedPlayerArrived += OnMarkedPlayerArrived;
            // Dialog sub-states report changes through their own Changed events; these lambdas
            // forward them to the matching WorldState events.
            Shop.Changed += () => RaiseShopChanged();
            Inn.Changed += () => RaiseInnChanged();
            Bulletin.Changed += () => RaiseBulletinChanged();
            GuildTree.Changed += () => RaiseGuildTreeChanged();
        }

        /// <summary>Сброс состояния мира перед новой игровой сессией.</summary>
        public void Reset()
        {
            // The map is flushed before it is cleared, and both calls come first in the sequence.
            Map.Flush();
            Map.Clear();
            Player = new TPlayerInfo();
            Loc = new TDSLoc();
            CurrentRegion = new TDSRegionInfo();
            SaveZone = false;
            HasBuilding = false;
            Entities.Clear();
            SelectedEntity = null;
            Chat = new ChatLog();
            Items.Reset();
            Inventory.Reset();
            Currencies.Reset();
            CurrencyCatalog.Reset();
            Affects.Reset();
            ActiveAffects.Reset();
            EntityAffects.Reset();
            Group.Reset();
            Flowers.Reset();
            Quests.Reset();
            Magics.Reset();
            OnlinePlayers.Reset();
            Relations.Clear();
            // Clearing the key together with Relations makes the next EnsureRelationsLoaded reload
            // from storage even for the same character.
            _relationsCharacterKey = "";
            NickColorRevision = 0;
            Clans.Reset();
            Compose.Reset();
            LocationGround.Reset();
            Shop.Reset();
            Inn.Reset();
            Bulletin.Reset();
            Pets.Reset();
            LastTick = "";
            IsLoadFinished = false;
            HasEnteredWorld = false;
            MoveBlocked = false;
            InCombat = false;
            GroupTargetId = 0;
            IsSilenced = false;
            ChatReports.Reset();
            // Setting the properties directly here raises none of the per-field change events.
            AttackTargetIdentity = default;
            AccountLogin = "";
            BornCity = null;
            CorpseLocationId = 0;
            DeathSearchParty = null;
            // PersIdCrypto is static, so clearing its key affects every user of it, not only this
            // instance.
            PersIdCrypto.ClearKey();
            // SessionReset is the only event Reset raises, and it fires last, so handlers see the
            // fully cleared state.
            SessionReset?.Invoke();
        }

        internal void ApplyOmgStatus(string statusId, bool visible)
        {
            // Only status id "7" changes state here; any other id, or a null id, is ignored.
            if (statusId == "7")
                IsSilenced = visible;
        }

        public event Action<int> SlideCaptchaReceived;
        public event Action<int[]> FishCaptchaReceived;
        public event Action<string[]> RegionDossierReceived;
        public event Action SessionReset;

        /// <summary>
        /// These three forwarders store nothing; the payload reaches subscribers only, and is lost
        /// if none are attached.
        /// </summary>
        internal void RaiseSlideCaptcha(int targetX) => SlideCaptchaReceived?.Invoke(targetX);
        internal void RaiseFishCaptcha(int[] fishIds) => FishCaptchaReceived?.Invoke(fishIds);
        internal void RaiseRegionDossier(string[] parts) => RegionDossierReceived?.Invoke(parts);

        public long GetShopWalletCurrencyAmount(uint currencyId)
        {
            // A catalog entry takes priority; the per-player currency values are used only when
            // the catalog lookup yields null.
            var fromCatalog = CurrencyCatalog.Find(currencyId);
            return fromCatalog?.Value ?? Currencies.GetAmount(currencyId);
        }

        internal void SetBornCityInfo(BornCityInfo info)
        {
            // Raises BornCityReceived on every call, even when the same info is set again.
            BornCity = info;
            BornCityReceived?.Invoke();
        }

        internal void ApplyBornCityCloneHints(string[] buffer)
        {
            // Hints apply only after born-city info with at least one clone has arrived; the event
            // fires only when TryApply reports that something was applied.
            if (BornCity?.Clones == null || BornCity.Clones.Length == 0) return;
            if (!BornCityCloneHints.TryApply(buffer, BornCity.Clones)) return;
            BornCityReceived?.Invoke();
        }

        internal void SetCorpseLocationId(int locationId)
        {
            // 0 is the value Reset restores, and the event fires only on change.
            if (CorpseLocationId == locationId) return;
            CorpseLocationId = locationId;
            CorpseLocationChanged?.Invoke();
        }

        internal void SetDeathSearchPartyInfo(DeathSearchPartyInfo info)
        {
            // Unlike most setters, this one has no equality check, so every delivery raises
            // DeathSearchPartyReceived.
            DeathSearchParty = info;
            DeathSearchPartyReceived?.Invoke();
        }

        internal void RaisePlayerChanged() => PlayerChanged?.Invoke();

        /// <summary>
        /// Состояние рисунка аватара (Light #22): щит / тотем / боевая форма
        /// (<c>TDSLoc.pas:3288-3306</c>). Дистрибутив меняет рисунок по
        /// <c>Avatar_DrawState</c> сущности. Значение синхронизируется в
        /// запись сущности с тем же Pers_id.
        /// </summary>
        public void SetPlayerDrawState(int drawState)
        {
            // The value is mirrored into every entity whose PersId equals Player.ID, which keeps
            // the player's own avatar in the list in step without waiting for the next rebuild.
            if (Player.DrawState == drawState)
                return;
            Player.DrawState = drawState;
            int persId = Player.ID;
            // With no known player id (0 or less), only Player is updated. The method raises
            // AvatarMarksChanged rather than PlayerChanged.
            if (persId > 0)
            {
                foreach (var entity in Entities)
                {
                    if (entity.PersId != persId)
                        continue;
                    entity.DrawState = drawState;
                }
            }
            AvatarMarksChanged?.Invoke();
        }

        /// <summary>Мощь щита «покрыт защитой» (типы 48, 16) — <see cref="EntityBrief.ProtectTargetId"/>.</summary>
        public void SetProtectTargetId(int persId)
        {
            // Both protect setters change Player fields in place and signal AvatarMarksChanged
            // only when the id actually changes.
            if (Player.ProtectTargetId == persId)
                return;
            Player.ProtectTargetId = persId;
            AvatarMarksChanged?.Invoke();
        }

        /// <summary>Мощь щита «защищён» (тип 36) — <see cref="EntityBrief.ProtectedById"/>.</summary>
        public void SetProtectedById(int persId)
        {
            if (Player.ProtectedById == persId)
                return;
            Player.ProtectedById = persId;
            AvatarMarksChanged?.Invoke();
        }

        internal void RaiseLocationChanged() => LocationChanged?.Invoke();
        internal void RaiseMovementStateChanged() => MovementStateChanged?.Invoke();
        internal void RaiseCombatStateChanged() => CombatStateChanged?.Invoke();
        internal void RaiseEntitiesChanged() => EntitiesChanged?.Invoke();

        public void SetSelectedEntity(EntityBrief entity)
        {
            // The reference is always replaced, but SelectedEntityChanged fires only when the
            // identity differs, so re-selecting a rebuilt copy of the same entity is silent.
            var newKey = entity != null ? EntityIdentity.From(entity) : default;
            var oldKey = SelectedEntity != null ? EntityIdentity.From(SelectedEntity) : default;
            SelectedEntity = entity;
            if (newKey != oldKey)
                SelectedEntityChanged?.Invoke();
        }

        /// <summary>Обновить выбранную сущность по актуальным данным в списке Entities (позиция/Image).</summary>
        public void SyncSelectedEntityFromEntities()
        {
            // A match swaps in the fresh object without an event; only losing the selection raises
            // SelectedEntityChanged.
            if (SelectedEntity == null) return;
            var key = EntityIdentity.From(SelectedEntity);
            foreach (var e in Entities)
            {
                if (EntityIdentity.From(e) == key)
                {
                    SelectedEntity = e;
                    return;
                }
            }
            SelectedEntity = null;
            SelectedEntityChanged?.Invoke();
        }

        public EntityBrief FindSelectedInEntities()
        {
            // Read-only counterpart of SyncSelectedEntityFromEntities: it returns the current
            // matching object or null and leaves SelectedEntity untouched.
            if (SelectedEntity == null) return null;
            var key = EntityIdentity.From(SelectedEntity);
            foreach (var e in Entities)
            {
                if (EntityIdentity.From(e) == key)
                    return e;
            }
            return null;
        }

        internal void RaiseSelectedEntityChanged() => SelectedEntityChanged?.Invoke();
        internal void RaiseChatChanged() => ChatChanged?.Invoke();

        public void EnsureRelationsLoaded()
        {
            // The key combines AccountLogin and Player.ID, so relations load once per character;
            // an empty key, such as before the login is known, leaves Relations as it is.
            var key = ClientDataPaths.BuildCharacterKey(AccountLogin, Player.ID);
            if (string.IsNullOrEmpty(key) || key == _relationsCharacterKey)
                return;
            _relationsCharacterKey = key;
            // Nicks that differ only in case are the same key in the dictionary handed to the
            // store.
            var entries = new Dictionary<string, OnlinePlayerUserMode>(StringComparer.OrdinalIgnoreCase);
            PlayerRelationStore.Load(key, entries);
            Relations.ReplaceAll(entries);
        }

        public bool SetPlayerRelation(string nick, OnlinePlayerUserMode mode)
        {
            // Returns false without saving when no character is loaded, the nick is blank, the
            // nick is the player's own (compared ignoring case after trimming), or
            // Relations.TrySet rejects the change.
            EnsureRelationsLoaded();
            if (string.IsNullOrEmpty(_relationsCharacterKey) || string.IsNullOrWhiteSpace(nick))
                return false;
            nick = nick.Trim();
            if (string.Equals(nick, Player.Name, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!Relations.TrySet(nick, mode))
                return false;
            // Storage is written before the online list is updated and the revision is bumped, and
            // Relations.RaiseChanged comes last, so its handlers see both the new mode and the new
            // revision.
            PlayerRelationStore.Save(_relationsCharacterKey, Relations);
            OnlinePlayers.TryApplyMode(nick, (uint)Player.ID);
            NickColorRevision++;
            Relations.RaiseChanged();
            return true;
        }

        public OnlinePlayerUserMode ResolveNickMode(string nick)
        {
            if (string.IsNullOrWhiteSpace(nick))
                return OnlinePlayerUserMode.None;
            // The own-name check trims the nick and ignores case; it is skipped while Player.Name
            // is empty.
            if (!string.IsNullOrEmpty(Player.Name) && string.Equals(nick.Trim(), Player.Name, StringComparison.OrdinalIgnoreCase))
                return OnlinePlayerUserMode.Own;
            return Relations.Get(nick);
        }

        /// <summary>Цвет ника в мире: словарь отношений для известного Pers_id или реестр онлайна.</summary>
        public OnlinePlayerUserMode ResolveEntityMode(EntityBrief entity)
        {
            // Expects a non-null entity. With a known Pers_id, the relation book is consulted by
            // caption; without one, the online registry is searched by name, and a registry id
            // equal to Player.ID still counts as Own.
            if (entity.PersId > 0 && entity.PersId == Player.ID)
                return OnlinePlayerUserMode.Own;
            if (entity.PersId > 0)
                return Relations.Get(entity.Caption);
            if (OnlinePlayers.TryFindByName(entity.Caption, out var onlineEntry))
                return (int)onlineEntry.Id == Player.ID ? OnlinePlayerUserMode.Own : onlineEntry.Mode;
            return OnlinePlayerUserMode.None;
        }

        private void OnMarkedPlayerArrived(OnlinePlayerEntry entry)
        {
            var text = PlayerRelationMessages.FormatEntered(entry.Mode, entry.Name);
            // An empty formatted text means the mode needs no announcement, so nothing is appended
            // and no event fires.
            if (text.Length == 0)
                return;
            // The revision is bumped before the chat line is appended, so the recolored nick and
            // the arrival message appear together.
            NickColorRevision++;
            Chat.Append(ChatMessageKind.General, text, "", "", 65);
            RaiseChatChanged();
        }

        internal void RaiseInventoryChanged() => InventoryChanged?.Invoke();
        internal void RaiseItemInfoChanged(uint itemId, int modif) => ItemInfoChanged?.Invoke(itemId, modif);
        internal void RaiseItemImageChanged(uint itemId, int modif, uint imageId) =>
            ItemImageChanged?.Invoke(itemId, modif, imageId);

        internal void RaiseItemTextureAvailable(uint imageId) => ItemTextureAvailable?.Invoke(imageId);
        internal void RaiseAffectTextureAvailable(uint affectId) => AffectTextureAvailable?.Invoke(affectId);
        internal void RaiseGroundChanged() => GroundChanged?.Invoke();
        internal void RaiseShopChanged() => ShopChanged?.Invoke();
        internal void RaiseInnChanged() => InnChanged?.Invoke();
        internal void RaiseBulletinChanged() => BulletinChanged?.Invoke();
        internal void RaiseGuildTreeChanged() => GuildTreeChanged?.Invoke();
        internal void RaiseTickReceived(string tick) => TickReceived?.Invoke(tick);

        /// <summary>
        /// В дистрибутиве заметка о предмете в банке привязывается через OmgAttr,
        /// затем дерево перестраивается без перезапуска диалога.
        /// </summary>
        public void BindItemCatalogEvents()
        {
            // Removing the handlers before adding them makes repeated calls leave exactly one
            // subscription each; the constructor does not call this, so forwarding of item events
            // starts only after it is called.
            Items.InfoChanged -= OnCatalogInfoChanged;
            Items.ImageChanged -= OnCatalogImageChanged;
            Items.InfoChanged += OnCatalogInfoChanged;
            Items.ImageChanged += OnCatalogImageChanged;
        }

        private void OnCatalogInfoChanged(uint itemId, int modif)
        {
            string caption = null;
            // The caption stays null when the item is unknown or its info is empty, and that null
            // is passed on to the currency catalog.
            if (Items.TryGet(itemId, modif, out var info) && !info.IsEmpty)
                caption = info.Caption;
            // The currency catalog is updated before ItemInfoChanged is raised, so handlers of
            // that event already see currency captions that match the new item info.
            CurrencyCatalog.NotifyItemInfoUpdated(itemId, caption);
            RaiseItemInfoChanged(itemId, modif);
        }

        private void OnCatalogImageChanged(uint itemId, int modif, uint imageId)
        {
            // The image change is forwarded unchanged and nothing is cached here.
            RaiseItemImageChanged(itemId, modif, imageId);
        }
    }
}
