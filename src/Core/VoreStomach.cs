/*
 * Keeps a player's stomach as two lists: swallowed creature entries and the ZDOIDs of swallowed
 * players, called guests. The owning client does all the work in Update. It publishes the
 * digestion rate, fires a grab shortly after the grab animation starts, drains creature health,
 * lets contents escape when the player's health runs low, and reads the swallow and release keys
 * for the local player. Each change to the lists is written back through SaveState or SaveGuests.
 * These store byte packages in the ZDO and, for the local player, base64 strings in the
 * character's custom data. Remote copies only poll those ZDO keys twice a second, and
 * RestoreOnSpawn reloads everything once the character appears.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Vorehalla.Data;

namespace Vorehalla.Core
{
    /// <summary>
    /// Живот игрока: проглоченные существа, игроки-гости внутри, пищеварение,
    /// выпуск наружу и сохранение в ZDO и в файл персонажа.
    /// </summary>
    internal sealed class VoreStomach : MonoBehaviour, IVoreHost
    {
        /// <summary>
        /// ZDO key for the creature list written by WriteStack. ProfileKey has the same text but is
        /// stored in the character's custom data.
        /// </summary>
        public const string ZdoKey = "VH_stomach";
        public const string ProfileKey = "VH_stomach";
        public const string SkillKey = "VH_skill";
        /// <summary>
        /// Version written at the head of each stack package. ReadStack accepts this and the older
        /// format, which lacks the max health field.
        /// </summary>
        const int Format = 2;
        const int FormatWithoutMaxHealth = 1;
        /// <summary>
        /// Version at the head of the profile string. LoadFromProfile rejects any other value.
        /// </summary>
        const int ProfileFormat = 1;

        /// <summary>Сек. за единицу HP содержимого ровно после проглатывания.</summary>
        public const float StartSecondsPerHealthPoint = 10f;
        /// <summary>Начальный темп пищеварения.</summary>
        public const float PaceStart = 0.1f;
        /// <summary>
        /// Remote copies re-read the ZDO at this period.
        /// </summary>
        const float RemoteReadInterval = 0.5f;
        /// <summary>
        /// The owner flushes digestion progress at most this often while it is marked dirty.
        /// </summary>
        const float OwnerSaveInterval = 2f;

        Player _player;
        ZNetView _nview;
        /// <summary>
        /// Manual rate. It is used only while _paceAuto is false, and the Pace getter then clamps
        /// it to 0..PaceMax.
        /// </summary>
        float _pace = PaceStart;
        /// <summary>Темп следует за вместимостью, пока не выставлен ниже неё вручную.</summary>
        bool _paceAuto = true;
        /// <summary>
        /// Rate read from the ZDO on non-owners. The Pace getter returns it there instead of
        /// computing it from the skill.
        /// </summary>
        float _paceSeen = PaceStart;
        readonly List<SwallowedCreature> _stack = new List<SwallowedCreature>();
        /// <summary>
        /// Scratch list that FindTarget clears and refills on each grab.
        /// </summary>
        readonly List<Character> _rangeBuffer = new List<Character>();
        /// <summary>Игроки внутри.</summary>
        public const string GuestKey = "VH_guests";
        public const string PaceKey = "VH_pace";
        const string PlayerPrefab = "Player";
        /// <summary>
        /// Guests are tracked only by ZDOID. Their volume and weight come from the player row of
        /// CreatureTable.
        /// </summary>
        readonly List<ZDOID> _guests = new List<ZDOID>();
        /// <summary>
        /// Food names the current creatures keep alive. RebuildSustainedFoods recomputes the set
        /// from the stack after each change to it.
        /// </summary>
        readonly HashSet<string> _sustainedFoods = new HashSet<string>();
        float _remoteReadTimer;
        float _saveTimer;
        /// <summary>
        /// Digest sets this on every frame with contents, and SaveToZdo clears it. Health drain is
        /// therefore persisted in batches, not every frame.
        /// </summary>
        bool _dirty;
        /// <summary>Наибольший темп пищеварения по навыку.</summary>
        public static float PaceMax => VoreSkill.Pace;

        /// <summary>Наибольший объём содержимого по навыку.</summary>
        public static float VolumeMax => VoreSkill.Room;

        /// <summary>Дополнительный темп, заданный извне.</summary>
        public float Lent { get; set; }

        /// <summary>Темп, с которым пищеварение идёт прямо сейчас.</summary>
        public float PaceNow => Mathf.Max(0f, Pace + Mathf.Max(0f, Lent));

        /// <summary>Вместимость по темпу: сама + арендованное.</summary>
        public float Ceiling => Mathf.Max(0f, PaceMax + Mathf.Max(0f, Lent));

        /// <summary>Свой темп живота. Равен вместимости, пока не выкручен руками.</summary>
        public float Pace
        {
            // On the owner the rate is computed. In auto mode it is the full skill rate; otherwise
            // the manual value is clamped into 0..PaceMax. For example, PaceMax 0.3 with _pace 0.5
            // gives 0.3.
            get
            {
                // Non-owners return the published ZDO value. That value is the owner's PaceNow, so
                // it already includes the owner's Lent.
                if (!IsOwner) return Mathf.Max(0f, _paceSeen);
                return _paceAuto ? Mathf.Max(0f, PaceMax) : Mathf.Clamp(_pace, 0f, Mathf.Max(0f, PaceMax));
            }
            set
            {
                // Digests is read before and after the change, so a message appears only when
                // digestion switches between on and off.
                var was = Digests;
                _pace = Mathf.Max(0f, value);
                // A value within 0.0001 of PaceMax, or above it, returns to auto mode and then
                // follows skill growth. With PaceMax 0.3, setting 0.3 keeps auto, while setting
                // 0.2 fixes the rate at 0.2 until it is set again.
                _paceAuto = _pace >= Mathf.Max(0f, PaceMax) - 0.0001f;
                // Publishes at once rather than waiting for Publish's half-second tick.
                if (IsOwner && _nview != null && _nview.IsValid())
                    _nview.GetZDO()?.Set(PaceKey, PaceNow);
                if (was != Digests) Message(Absorption());
            }
        }

        /// <summary>Забыть прогресс поедателя: темп снова по навыку.</summary>
        public void ForgetSkill()
        {
            VoreSkill.Clear();
            // Read after VoreSkill.Clear, so _pace takes the rate of a fresh skill. SaveState then
            // writes the ZDO, the profile and the skill key.
            _pace = VoreSkill.Pace;
            _paceAuto = true;
            SaveState();
        }
        public HashSet<string> SustainedFoods => _sustainedFoods;
        /// <summary>
        /// Lazily cached. If the component is missing this stays null, and callers use ?. or fall
        /// back to ZDOID.None.
        /// </summary>
        VoreGut Gut => _gut != null ? _gut : _gut = GetComponent<VoreGut>();

        /// <summary>Проглоченные существа, без игроков.</summary>
        public IReadOnlyList<SwallowedCreature> Contents => _stack;
        /// <summary>
        /// Count includes guests but Contents does not, so Count can be nonzero while Contents is
        /// empty.
        /// </summary>
        public int Count => _stack.Count + _guests.Count;
        public int Guests => _guests.Count;
        public IReadOnlyList<ZDOID> GuestIds => _guests;

        /// <summary>Строка таблицы для игрока.</summary>
        static CreatureInfo Human
        {
            get
            {
                // The result is ignored. When the player prefab has no table row, human stays null
                // and guests add no volume or weight.
                CreatureTable.TryGet(PlayerPrefab.GetStableHashCode(), out var human);
                return human;
            }
        }

        /// <summary>
        /// Each guest counts as one player row. For example, creatures of volume 1.5 and 2 plus one
        /// guest with human volume 3 give 6.5.
        /// </summary>
        public float TotalVolume => _stack.Sum(e => e.Volume) + _guests.Count * (Human?.Volume ?? 0f);
        public float TotalWeight => _stack.Sum(e => e.Weight) + _guests.Count * (Human?.Weight ?? 0f);
        bool IsLocalPlayer => _player != null && _player == Player.m_localPlayer;
        /// <summary>
        /// Every write path checks this. Non-owners only mirror what the owner stored.
        /// </summary>
        bool IsOwner => _nview != null && _nview.IsValid() && _nview.IsOwner();

        void Awake()
        {
            // Any of these components may be absent, and later code null-checks each one.
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
            _grabAnim = GetComponent<VoreGrabAnimation>();
        }

        void Update()
        {
            // Nothing runs on either side until the network view is valid.
            if (_player == null || _nview == null || !_nview.IsValid()) return;

            // Remote copies only mirror ZDO state. Digestion, escapes, input and saving are
            // owner-only.
            if (!IsOwner)
            {
                _remoteReadTimer += Time.deltaTime;
                if (_remoteReadTimer >= RemoteReadInterval)
                {
                    _remoteReadTimer = 0f;
                    // Stack, guests and rate are refreshed together on the same tick. A missing
                    // key clears the list it feeds.
                    LoadFromZdo();
                    LoadGuests();
                    var z = _nview.GetZDO();
                    // A missing rate key falls back to PaceStart.
                    if (z != null) _paceSeen = z.GetFloat(PaceKey, PaceStart);
                }
                return;
            }

            // The owner publishes the rate, resolves a pending grab and drains health. It then
            // checks the escape threshold against the updated contents, and only after that reads
            // input.
            Publish();
            UpdatePendingGrab(Time.deltaTime);
            Digest(Time.deltaTime);
            CheckLowHealthPurge();
            if (IsLocalPlayer) VoreRemote.Tick();
            if (IsLocalPlayer) HandleInput();

            _saveTimer += Time.deltaTime;
            // The timer keeps running while nothing is dirty, so the first change after a quiet
            // spell is saved on the next frame. SaveToZdo resets both the timer and the flag.
            if (_dirty && _saveTimer >= OwnerSaveInterval) { SaveState(); }
        }


        VoreGrabAnimation _grabAnim;
        VoreGut _gut;
        /// <summary>Анимация идёт, захват ждёт момента срабатывания.</summary>
        bool _grabPending;
        float _grabTimer;
        float _publishTimer;
        /// <summary>Публикация темпа живота — раз в полсекунды, не каждый кадр.</summary>
        const float PublishInterval = 0.5f;
        VoreSync _sync;

        /// <summary>
        /// Пишет текущий темп в ZDO, если он заметно изменился.
        /// </summary>
        void Publish()
        {
            _publishTimer += Time.deltaTime;
            if (_publishTimer < PublishInterval) return;
            _publishTimer = 0f;
            var z = _nview.GetZDO();
            if (z == null) return;
            var pace = PaceNow;
            // The float.MinValue default forces a write when the key is absent. Changes under
            // 0.005 are not republished; for example, 0.300 to 0.303 stays unsent.
            if (Mathf.Abs(z.GetFloat(PaceKey, float.MinValue) - pace) < 0.005f) return;
            z.Set(PaceKey, pace);
        }

        void Digest(float dt)
        {
            // Guests are not digested here; only creature entries lose health.
            if (_stack.Count == 0) return;

            var plugin = VorehallaPlugin.Instance;
            var pace = PaceNow;
            // A zero rate, for example _pace set to 0 with no Lent, stops all draining.
            if (pace <= 0f) return;
            var remove = plugin.CfgRemoveDigested.Value;
            var changed = false;

            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = _stack.Count - 1; i >= 0; i--)
            {
                // Every entry drains at the same rate, dt times PaceNow. At rate 0.1 a creature
                // with 10 health lasts 100 seconds, which matches StartSecondsPerHealthPoint.
                _stack[i].Health -= dt * pace;
                if (_stack[i].Health <= 0f)
                {
                    // When removal is turned off, entries are held at 1 health and stay inside
                    // indefinitely.
                    if (remove)
                    {
                        VorehallaPlugin.Trace($"Fully digested: {_stack[i].Prefab}");
                        // On full digestion the gut is told the room id, the skill counts the meal
                        // and loot drops, all before the entry leaves the stack.
                        Gut?.Digested(_stack[i].RoomId);
                        VoreSkill.Ate();
                        SpawnDigestedDrops(_stack[i]);
                        _stack.RemoveAt(i);
                        changed = true;
                    }
                    else
                    {
                        _stack[i].Health = 1f;
                    }
                }
            }

            // Periodic saves pick up the drained health, while a removal saves immediately below.
            _dirty = true;
            if (changed)
            {
                RebuildSustainedFoods();
                SaveState();
            }
        }

        void CheckLowHealthPurge()
        {
            if (Count == 0) return;

            // Compared with GetHealthPercentage, and the log prints it with P0, so the setting is
            // a fraction such as 0.25.
            var trigger = VorehallaPlugin.Instance.CfgPurgeHealthPercent.Value;
            if (_player.GetHealthPercentage() >= trigger) return;

            var health = _player.GetHealth();
            // Creatures and guests share one bar, the player's current absolute health: anything
            // inside at least that healthy escapes. At 30 health, a creature with 40 gets out and
            // one with 20 stays.
            var released = ReleaseAtLeast(health) + PurgeGuests(health);

            if (released <= 0) return;
            Message(L.Get("vorehalla_msg_slipped", ("count", released.ToString())));
            VorehallaPlugin.Log.LogInfo(
                $"Health below {trigger:P0} ({health:0.#}): {released} escaped, " +
                $"{_stack.Count} remain inside.");
        }

        // ---- вход ------------------------------------------------------

        void HandleInput()
        {
            // Keys are ignored while the player does not take input.
            if (!_player.TakeInput()) return;

            var plugin = VorehallaPlugin.Instance;
            if (ZInput.GetKeyDown(plugin.CfgSwallowKey.Value)) BeginGrab();
            if (ZInput.GetKeyDown(plugin.CfgReleaseKey.Value)) TryReleaseTop();
        }

        /// <summary>
        /// Начинает захват: запускает анимацию, сам захват срабатывает позже.
        /// </summary>
        public void BeginGrab()
        {
            // A second press is ignored while a grab is pending or the animation is still playing.
            if (_grabPending) return;
            if (_grabAnim != null && _grabAnim.Playing) return;
            _grabPending = true;
            _grabTimer = 0f;
            // Without the animation component the grab still fires after the delay.
            _grabAnim?.PlayNetworked();
        }

        void UpdatePendingGrab(float dt)
        {
            if (!_grabPending) return;
            _grabTimer += dt;
            // The grab resolves 0.48 seconds after BeginGrab. The target is chosen at that moment,
            // not when the key was pressed.
            if (_grabTimer < 0.48f) return;
            _grabPending = false;

            var target = FindTarget();
            if (target == null) { Message(L.Get("vorehalla_err_no_target")); return; }
            string error;
            if (!TrySwallow(target, out error)) Message(error);
        }

        Character FindTarget()
        {
            var plugin = VorehallaPlugin.Instance;
            var range = plugin.CfgSwallowRange.Value;
            // The search starts at chest height, 0.8 above the player's feet.
            var origin = _player.transform.position + Vector3.up * 0.8f;
            var forward = _player.transform.forward;

            _rangeBuffer.Clear();
            // The query sphere is centred half a range ahead with radius range, so it reaches 1.5
            // ranges forward. The loop then trims candidates to range from the origin.
            Character.GetCharactersInRange(origin + forward * (range * 0.5f), range, _rangeBuffer);

            Character best = null;
            var bestDist = float.MaxValue;
            foreach (var other in _rangeBuffer)
            {
                if (other == null || other == _player) continue;
                if (other.IsDead()) continue;
                // Other players are only eligible when both sides have PvP enabled.
                if (other.IsPlayer() && !Fair(other)) continue;
                // Уже проглоченных не выбираем.
                if (VoreStomachRoom.Swallowed(other.transform.position)) continue;
                var delta = other.transform.position - origin;
                var dist = delta.magnitude;
                if (dist > range) continue;
                // A dot product of at least 0.35 keeps targets within about 70 degrees of the
                // facing direction.
                if (Vector3.Dot(forward, delta.normalized) < 0.35f) continue;
                // The nearest remaining candidate wins.
                if (dist < bestDist) { bestDist = dist; best = other; }
            }
            return best;
        }

        /// <summary>
        /// Чужой игрок проглатывается только по взаимному разрешению PvP.
        /// </summary>
        bool Fair(Character who)
        {
            var other = who as Player;
            // Any non-player character returns false here.
            if (other == null || _player == null) return false;
            return _player.IsPVPEnabled() && other.IsPVPEnabled();
        }

        /// <summary>
        /// Проглатывает цель, если влезает в размер и в объём.
        /// При отказе возвращает false и причину в <paramref name="error"/>.
        /// </summary>
        public bool TrySwallow(Character target, out string error)
        {
            error = null;
            // Only the owner may swallow. Players go to Swallow, which has its own checks and no
            // per-prey size limit.
            if (!IsOwner) { error = L.Get("vorehalla_err_not_yours"); return false; }
            if (target != null && target.IsPlayer()) return Swallow(target as Player, out error);

            var znv = target.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) { error = L.Get("vorehalla_err_not_in_net"); return false; }

            // Creatures are looked up by their ZDO prefab hash, not by the GameObject name.
            var prefab = znv.GetZDO().GetPrefab();
            if (!CreatureTable.TryGet(prefab, out var info)) { error = L.Get("vorehalla_err_unknown", ("prefab", Utils.GetPrefabName(target.gameObject))); return false; }

            // Two limits apply. VoreSkill.Prey caps a single creature's volume, and VolumeMax caps
            // the total. With VolumeMax 10 and 7 already inside, left is 3, so a creature of
            // volume 4 fails even when it is under the per-prey limit.
            var limit = VoreSkill.Prey;
            if (info.Volume > limit)
            {
                error = L.Get("vorehalla_err_too_big",
                    ("volume", info.Volume.ToString("0.##")),
                    ("limit", limit.ToString("0.##")));
                return false;
            }

            var left = Mathf.Max(0f, VolumeMax - TotalVolume);
            if (info.Volume > left)
            {
                // The shorter message is used when the stomach is empty, since the room left then
                // equals the maximum.
                error = TotalVolume > 0f
                    ? L.Get("vorehalla_err_no_room",
                        ("volume", info.Volume.ToString("0.##")),
                        ("room", left.ToString("0.##")),
                        ("max", VolumeMax.ToString("0.#")))
                    : L.Get("vorehalla_err_no_room_empty",
                        ("volume", info.Volume.ToString("0.##")),
                        ("max", VolumeMax.ToString("0.#")));
                return false;
            }

            // Snapshot of the live target's health, level and max health. RoomId comes from
            // Gut.Copy, or ZDOID.None when there is no gut component.
            var entry = new SwallowedCreature
            {
                PrefabHash = prefab,
                Health = target.GetHealth(),
                Level = target.GetLevel(),
                MaxHealth = target.GetMaxHealth(),
                RoomId = Gut != null ? Gut.Copy(target) : ZDOID.None,
            };

            var eaten = "";
            if (IsLocalPlayer)
            {
                // Nutrition is applied only for the local player. A failure is logged and the
                // swallow continues, with eaten left empty.
                try { eaten = VoreNutrition.Add(_player, entry.PrefabHash); }
                catch (System.Exception ex) { VorehallaPlugin.Log.LogError("Food failed: " + ex); }
            }

            // The live target is handed to VoreRemote.Remove; from here on the stomach keeps only
            // the data captured in entry.
            VoreRemote.Remove(znv);
            // Added at the end, so TryReleaseTop releases this creature first.
            _stack.Add(entry);
            VoreSkill.Swallowed();
            RebuildSustainedFoods();
            // Saved at once rather than through the dirty timer.
            SaveState();

            VorehallaPlugin.Trace(
                $"Swallowed: {info.Prefab} lvl={entry.Level} hp={entry.Health:0.#} " +
                $"volume={info.Volume:0.##} weight={info.Weight:0.#}; total {TotalVolume:0.##} volume, {TotalWeight:0.#} weight");
            Message(string.IsNullOrEmpty(eaten)
                ? L.Get("vorehalla_msg_swallowed", ("name", LocalizedName(info)))
                : L.Get("vorehalla_msg_swallowed_eaten", ("name", LocalizedName(info)), ("eaten", eaten)));
            return true;
        }


        // -------- IVoreHost --------

        public string Title => _player != null ? _player.GetPlayerName() : "player";

        /// <summary>Выбрана женская модель персонажа.</summary>
        public bool Female
        {
            get
            {
                var vis = _player != null ? _player.m_visEquipment : null;
                // Model index 1 is treated as the female model.
                return vis != null && vis.GetModelIndex() == 1;
            }
        }

        /// <summary>
        /// Depends on the stomach's own Pace only; Lent does not count.
        /// </summary>
        public bool Digests => Pace > 0f;

        /// <summary>
        /// Static, so changing it affects every stomach at once.
        /// </summary>
        public static float HumanEscapeShare = 0.9f;
        public float SecondsPerHealthPoint
        {
            // Inverse of Pace: rate 0.1 gives 10 seconds per health point. At zero it falls back
            // to PredatorStomach's default.
            get { var pace = Pace; return pace > 0f ? 1f / pace : PredatorStomach.DefaultSecondsPerHealthPoint; }
        }
        public VoreStomachRoom.Style Style => new VoreStomachRoom.Style(); // человеку стили не задают
        public float EscapeShare => HumanEscapeShare;
        public bool PoisonDue(ref float next) => false;     // у человека яда нет
        public void Afflict(Character victim, bool dose) {
        }

        string Absorption()
        {
            // Returns an empty string unless borrowed skills are enabled and guests are inside,
            // and Message ignores empty text.
            if (!VoreBorrowedSkills.Enabled || _guests.Count == 0) return "";
            return Digests ? L.Get("vorehalla_msg_absorbing") : L.Get("vorehalla_msg_absorb_stopped");
        }

        /// <summary>
        /// Проглатывает игрока: он становится гостем внутри.
        /// </summary>
        bool Swallow(Player prey, out string error)
        {
            error = null;
            if (prey == null) { error = L.Get("vorehalla_err_no_target"); return false; }
            if (!Fair(prey)) { error = L.Get("vorehalla_err_pvp_off"); return false; }

            var znv = prey.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) { error = L.Get("vorehalla_err_not_in_net"); return false; }

            // A guest is identified by the prey's ZDO uid, so the same player cannot be added
            // twice.
            var who = znv.GetZDO().m_uid;
            if (_guests.Contains(who)) { error = L.Get("vorehalla_err_already_in"); return false; }

            var human = Human;
            // Without a player row in CreatureTable, players cannot be swallowed, because their
            // volume is unknown.
            if (human == null) { error = L.Get("vorehalla_err_no_human_volume"); return false; }

            // Only the total room is checked for players.
            var left = Mathf.Max(0f, VolumeMax - TotalVolume);
            if (human.Volume > left)
            {
                error = L.Get("vorehalla_err_no_room",
                    ("volume", human.Volume.ToString("0.##")),
                    ("room", left.ToString("0.##")),
                    ("max", VolumeMax.ToString("0.#")));
                return false;
            }

            // The guest is added before the prey is notified.
            Welcome(who);
            // A local prey is handled directly. A remote prey gets an RPC sent to its ZDO owner,
            // carrying this stomach's ZDOID and 0.
            if (prey == Player.m_localPlayer)
                PredatorStomach.Arrived(Player.m_localPlayer, Mine, 0);
            else
                znv.InvokeRPC(znv.GetZDO().GetOwner(), VorekyrieSwallow.SwallowRpc, Mine, 0);

            // Skill and message apply only on the owner. TrySwallow requires ownership, but Take
            // calls Swallow without that check.
            if (IsOwner)
            {
                VoreSkill.Swallowed();
                SaveSkill();
                var add = Absorption();
                Message(string.IsNullOrEmpty(add)
                    ? L.Get("vorehalla_msg_swallowed_human", ("name", prey.GetPlayerName()))
                    : L.Get("vorehalla_msg_swallowed_human", ("name", prey.GetPlayerName())) + "\n" + add);
            }
            VorehallaPlugin.Log.LogInfo(
                $"Swallowed player {prey.GetPlayerName()}; inside {Count}, " +
                $"{TotalVolume:0.##} volume.");
            return true;
        }

        /// <summary>ZDOID своего персонажа.</summary>
        public ZDOID Mine => _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None;

        /// <summary>
        /// Добавляет гостя внутрь; не у владельца — просит об этом владельца.
        /// </summary>
        public void Welcome(ZDOID who)
        {
            if (who == ZDOID.None) return;
            // Non-owners forward the request through VoreSync. The owner skips duplicates and
            // saves only on an actual add.
            if (!IsOwner) { Sync?.AskWelcome(who); return; }
            if (!_guests.Contains(who)) { _guests.Add(who); SaveGuests(); }
        }

        /// <summary>Игрок покинул мир или обнулился на сервере: место освобождается.</summary>
        public void Forget(ZDOID who)
        {
            if (who == ZDOID.None) return;
            if (!IsOwner) { Sync?.AskForget(who); return; }
            // An id that is not inside causes no save and no log.
            if (!_guests.Remove(who)) return;
            SaveGuests();
            VorehallaPlugin.Log.LogInfo($"Stomach: player left, {Count} remain inside.");
        }

        VoreSync Sync => _sync != null ? _sync : _sync = GetComponent<VoreSync>();

        public bool Holds(Character who)
        {
            var znv = who != null ? who.GetComponent<ZNetView>() : null;
            // A null character or an invalid view returns false.
            return znv != null && znv.IsValid() && HoldsId(znv.GetZDO().m_uid);
        }

        /// <summary>
        /// Covers guests only, never creature entries.
        /// </summary>
        public bool HoldsId(ZDOID id) => id != ZDOID.None && _guests.Contains(id);

        /// <summary>Проглатывает только игроков.</summary>
        public bool Take(Character who) => who is Player prey && prey != null && Swallow(prey, out _);

        /// <summary>
        /// Отпускает только игроков, а не всё содержимое.
        /// </summary>
        public int ReleaseGuests()
        {
            if (_guests.Count == 0) return 0;
            var count = _guests.Count;
            // Only the id list changes; nothing is spawned for guests.
            _guests.Clear();
            SaveGuests();
            VorehallaPlugin.Log.LogInfo($"Stomach: players released {count}.");
            return count;
        }

        /// <summary>
        /// Отпускает последнего проглоченного: сначала игрока, затем существо.
        /// </summary>
        public bool TryReleaseTop()
        {
            if (!IsOwner) return false;
            // Guests leave last in, first out, and all of them go before any creature.
            if (_guests.Count > 0)
            {
                var id = _guests[_guests.Count - 1];
                _guests.RemoveAt(_guests.Count - 1);
                SaveGuests();
                Message(L.Get("vorehalla_msg_released_human"));
                VorehallaPlugin.Log.LogInfo($"Stomach: player {id} released, {Count} inside.");
                return true;
            }
            if (_stack.Count == 0) { Message(L.Get("vorehalla_msg_empty")); return false; }

            // The creature is removed even if Spawn fails; the return value says whether it
            // appeared.
            var entry = _stack[_stack.Count - 1];
            _stack.RemoveAt(_stack.Count - 1);
            var spawned = Spawn(entry, 0);
            RebuildSustainedFoods();
            // Food is removed after the sustained set is rebuilt without this creature.
            DropFoodOf(entry);
            SaveState();
            if (spawned) Message(L.Get("vorehalla_msg_released", ("name", LocalizedName(entry.Info))));
            return spawned;
        }

        /// <summary>
        /// Выпускает гостей, у которых здоровья не меньше, чем у поедателя.
        /// </summary>
        int PurgeGuests(float ownHealth)
        {
            // Only the owner may release guests.
            if (!IsOwner || _guests.Count == 0) return 0;
            var scene = ZNetScene.instance;
            var released = 0;
            for (int i = _guests.Count - 1; i >= 0; i--)
            {
                var go = scene != null ? scene.FindInstance(_guests[i]) : null;
                var guest = go != null ? go.GetComponent<Character>() : null;
                // Only a guest found in the scene with less health than the player stays. Guests
                // whose object is not found are released as well.
                if (guest != null && guest.GetHealth() < ownHealth) continue;
                _guests.RemoveAt(i);
                released++;
            }
            if (released > 0) SaveGuests();
            return released;
        }

        /// <summary>
        /// Отпускает всех: гостей и существ.
        /// </summary>
        public int ReleaseAll()
        {
            if (!IsOwner) return 0;
            var released = ReleaseGuests();
            if (_stack.Count == 0) return released;

            // Creature slots continue after the guest count. With 2 guests and 3 creatures that
            // all spawn, creatures use slots 2, 3 and 4, and the method returns 5.
            int index = released;
            // Spawns from the top down. A failed spawn does not use up a slot.
            for (int i = _stack.Count - 1; i >= 0; i--)
                if (Spawn(_stack[i], index)) index++;
            // Every entry, spawned or not, has its food removed and leaves the stack.
            var spawned = new List<SwallowedCreature>(_stack);
            _stack.Clear();
            RebuildSustainedFoods();
            foreach (var entry in spawned) DropFoodOf(entry);
            SaveState();
            return index;
        }

        void DropFoodOf(SwallowedCreature entry)
        {
            // Only the local player carries vore nutrition.
            if (!IsLocalPlayer) return;
            try { VoreNutrition.Remove(_player, entry.PrefabHash); }
            catch (System.Exception ex) { VorehallaPlugin.Log.LogError("Failed to remove food: " + ex); }
        }

        public int ReleaseAtLeast(float minHealth)
        {
            if (!IsOwner || _stack.Count == 0) return 0;
            var candidates = new List<SwallowedCreature>();
            // Candidates are taken from the top of the stack down, keeping those with health at
            // least minHealth.
            for (int i = _stack.Count - 1; i >= 0; i--) if (_stack[i].Health >= minHealth) candidates.Add(_stack[i]);
            if (candidates.Count == 0) return 0;

            int index = 0;
            foreach (var entry in candidates)
            {
                // Creatures whose spawn fails stay inside and keep their food.
                if (!Spawn(entry, index)) continue;
                _stack.Remove(entry);
                index += 1;
            }
            RebuildSustainedFoods();
            // Food is dropped only for entries that actually left the stack.
            foreach (var entry in candidates) if (!_stack.Contains(entry)) DropFoodOf(entry);
            SaveState();
            // The return value is the number of creatures spawned.
            return index;
        }


        bool Spawn(SwallowedCreature entry, int index)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return false;
            var prefab = scene.GetPrefab(entry.PrefabHash);
            // An unknown prefab hash leaves the creature unspawned and logs a warning.
            if (prefab == null) { VorehallaPlugin.Log.LogWarning($"Prefab {entry.PrefabHash} not found — creature lost on release."); return false; }

            var forward = _player.transform.forward;
            var right = _player.transform.right;
            // (index + 1) / 2 is integer division, so slots alternate sides and widen. Index 0
            // gives 0, 1 gives -0.7, 2 gives +0.7, 3 gives -1.4 and 4 gives +1.4.
            var spread = (index % 2 == 0 ? 1f : -1f) * 0.7f * ((index + 1) / 2);
            // Placed 1.8 ahead of the player and 0.4 up.
            var place = _player.transform.position + forward * 1.8f + right * spread + Vector3.up * 0.4f;

            // Rotated to look along -forward, so it faces the player.
            var instance = Object.Instantiate(prefab, place, Quaternion.LookRotation(-forward));
            var character = instance.GetComponent<Character>();
            if (character != null)
            {
                // Level 1 is left at the prefab's own level.
                if (entry.Level > 1) character.SetLevel(entry.Level);
                // Health is at least 1, so an entry held at 1 with removal off comes back alive at
                // 1.
                character.SetHealth(Mathf.Max(1f, entry.Health));
            }

            VorehallaPlugin.Trace($"Released: {entry.Prefab} hp={entry.Health:0.#} lvl={entry.Level}");

            return true;
        }

        void SaveState()
        {
            // Each part checks its own condition: the ZDO needs ownership, while the profile and
            // skill need the local player.
            SaveToZdo();
            SaveToProfile();
            SaveSkill();
        }

        void SaveGuests()
        {
            if (!IsOwner) return;
            var zdo = _nview.GetZDO();
            if (zdo == null) return;
            var pkg = new ZPackage();
            // Layout: count, then one ZDOID per guest.
            pkg.Write(_guests.Count);
            foreach (var id in _guests) pkg.Write(id);
            zdo.Set(GuestKey, pkg.GetArray());
        }

        void LoadGuests()
        {
            var zdo = _nview.GetZDO();
            if (zdo == null) return;
            // An absent or empty key means no guests.
            if (!(zdo.GetByteArray(GuestKey, out var bytes) && bytes != null) || bytes.Length == 0)
            { _guests.Clear(); return; }
            try
            {
                var pkg = new ZPackage(bytes);
                var count = pkg.ReadInt();
                _guests.Clear();
                for (int i = 0; i < count; i++)
                {
                    var id = pkg.ReadZDOID();
                    // None ids and duplicates are skipped.
                    if (id != ZDOID.None && !_guests.Contains(id)) _guests.Add(id);
                }
            }
            catch (System.Exception ex)
            {
                // On a read error the list keeps whatever was added before the failure.
                VorehallaPlugin.Log.LogWarning("Stomach: failed to read player list — " + ex.Message);
            }
        }

        // ---- сохранение: ZDO и файл персонажа ----

        void SaveToZdo()
        {
            if (!IsOwner) return;
            var zdo = _nview.GetZDO();
            if (zdo == null) return;

            var pkg = new ZPackage();
            WriteStack(pkg);
            zdo.Set(ZdoKey, pkg.GetArray());
            // The live rate is stored alongside the stack, so remotes refresh both together.
            zdo.Set(PaceKey, PaceNow);

            _dirty = false;
            _saveTimer = 0f;
        }

        void LoadFromZdo()
        {
            var zdo = _nview.GetZDO();
            if (zdo == null) return;
            // An absent or empty key clears the stack.
            if (!(zdo.GetByteArray(ZdoKey, out var bytes) && bytes != null) || bytes.Length == 0)
            { _stack.Clear(); return; }
            ReadStack(new ZPackage(bytes));
        }

        void WriteStack(ZPackage pkg)
        {
            // Layout: format, count, then per entry the prefab hash, health, level and max health.
            // RoomId is not written, so it does not survive a save and reload.
            pkg.Write(Format);
            pkg.Write(_stack.Count);
            foreach (var entry in _stack)
            {
                pkg.Write(entry.PrefabHash);
                pkg.Write(entry.Health);
                pkg.Write(entry.Level);
                pkg.Write(entry.MaxHealth);
            }
        }

        bool ReadStack(ZPackage pkg)
        {
            var format = pkg.ReadInt();
            // An unknown format empties the stack and returns false.
            if (format != Format && format != FormatWithoutMaxHealth)
            {
                VorehallaPlugin.Log.LogWarning($"Unknown stomach format ({format}), contents skipped.");
                _stack.Clear();
                return false;
            }

            var count = pkg.ReadInt();
            _stack.Clear();
            for (int i = 0; i < count; i++)
            {
                var entry = new SwallowedCreature
                {
                    PrefabHash = pkg.ReadInt(),
                    Health = pkg.ReadSingle(),
                    Level = pkg.ReadInt()
                };
                // Format 1 entries carry no max health, and MaxHealth is left unset.
                if (format >= Format) entry.MaxHealth = pkg.ReadSingle();
                _stack.Add(entry);
            }
            return true;
        }

        void SaveSkill()
        {
            if (!IsLocalPlayer || _player.m_customData == null) return;
            // Nothing swallowed and nothing digested removes the key instead of storing zeros.
            if (VoreSkill.Swallows <= 0f && VoreSkill.Digested <= 0f)
            {
                _player.m_customData.Remove(SkillKey);
                return;
            }

            var pkg = new ZPackage();
            pkg.Write(VoreSkill.Swallows);
            pkg.Write(VoreSkill.Digested);
            // Layout: swallows, then digested, as base64 in custom data.
            _player.m_customData[SkillKey] = pkg.GetBase64();
        }

        bool LoadSkill()
        {
            if (!IsLocalPlayer || _player.m_customData == null) return false;
            if (!_player.m_customData.TryGetValue(SkillKey, out var encoded) || string.IsNullOrEmpty(encoded)) return false;

            try
            {
                var pkg = new ZPackage(encoded);
                var swallows = pkg.ReadSingle();
                // Digested is optional, so a string holding only swallows reads digested as 0.
                var digested = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : 0f;
                VoreSkill.Set(swallows, digested);
                return true;
            }
            catch (System.Exception ex)
            {
                VorehallaPlugin.Log.LogWarning("Failed to read skill progress — " + ex.Message);
                return false;
            }
        }

        void SaveToProfile()
        {
            if (!IsLocalPlayer || _player.m_customData == null) return;

            var food = VoreNutrition.Snapshot(_player);
            // Approximately is used because _pace is a float that may have been through
            // serialization.
            var paceAtStart = Mathf.Approximately(_pace, PaceStart);

            // The key is removed only when the stack is empty, no food is held and the rate is at
            // its start value. Skill progress is also kept separately under SkillKey.
            if (_stack.Count == 0 && food.Count == 0 && paceAtStart)
            {
                _player.m_customData.Remove(ProfileKey);
                return;
            }

            var pkg = new ZPackage();
            pkg.Write(ProfileFormat);
            // Layout: profile format, the full stack package, food count and entries, then the
            // trailing rate, skill and auto flag.
            WriteStack(pkg);

            pkg.Write(food.Count);
            foreach (var entry in food)
            {
                pkg.Write(entry.Icon);
                pkg.Write(entry.Health);
                pkg.Write(entry.Stamina);
                pkg.Write(entry.BurnTime);
            }
            // The trailing fields come after the food, and the loader reads each one only if bytes
            // remain.
            pkg.Write(_pace);
            pkg.Write(VoreSkill.Swallows);
            pkg.Write(VoreSkill.Digested);
            pkg.Write(_paceAuto ? 1f : 0f);   // темп идёт за уровнем «вместимость»

            _player.m_customData[ProfileKey] = pkg.GetBase64();
        }

        bool LoadFromProfile()
        {
            if (!IsLocalPlayer || _player.m_customData == null) return false;
            if (!_player.m_customData.TryGetValue(ProfileKey, out var encoded) || string.IsNullOrEmpty(encoded)) return false;

            try
            {
                var pkg = new ZPackage(encoded);
                var format = pkg.ReadInt();
                if (format != ProfileFormat)
                {
                    VorehallaPlugin.Log.LogWarning($"Unknown stomach save format ({format}) — contents skipped.");
                    return false;
                }

                // An unknown inner stack format aborts the whole profile load.
                if (!ReadStack(pkg)) return false;

                var count = pkg.ReadInt();
                var food = new List<VoreNutrition.SavedFood>(count);
                for (int i = 0; i < count; i++)
                {
                    food.Add(new VoreNutrition.SavedFood
                    {
                        Icon = pkg.ReadString(),
                        Health = pkg.ReadSingle(),
                        Stamina = pkg.ReadSingle(),
                        BurnTime = pkg.ReadSingle()
                    });
                }
                // Strings without the trailing fields keep the current _pace.
                if (pkg.GetPos() < pkg.Size()) _pace = Mathf.Max(0f, pkg.ReadSingle());
                if (pkg.GetPos() < pkg.Size())
                {
                    var swallows = pkg.ReadSingle();
                    var digested = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : 0f;
                    VoreSkill.Set(swallows, digested);
                    // The auto flag is stored as a float; anything above 0.5 counts as true.
                    if (pkg.GetPos() < pkg.Size()) _paceAuto = pkg.ReadSingle() > 0.5f;
                }
                else VoreSkill.Clear();

                // The sustained set must be rebuilt before Restore receives it.
                RebuildSustainedFoods();
                VoreNutrition.Restore(_player, food, _sustainedFoods);
                VorehallaPlugin.Log.LogInfo(
                    $"Stomach restored from character file: {_stack.Count} inside, " +
                    $"{TotalVolume:0.##} volume, food slots {food.Count}.");
                return true;
            }
            catch (System.Exception ex)
            {
                VorehallaPlugin.Log.LogError("Failed to read saved stomach: " + ex);
                // On error the stack is cleared, and returning false makes RestoreOnSpawn fall
                // back to the ZDO.
                _stack.Clear();
                return false;
            }
        }

        /// <summary>
        /// Выпадение добычи переваренного существа у рта поедателя.
        /// </summary>
        void SpawnDigestedDrops(SwallowedCreature entry)
        {
            if (!IsOwner) return;
            var plugin = VorehallaPlugin.Instance;
            // Loot drops only on the owner, and only when the setting is on.
            if (plugin == null || !plugin.CfgDropOnDigest.Value) return;

            var znetScene = ZNetScene.instance;
            var prefab = znetScene != null ? znetScene.GetPrefab(entry.PrefabHash) : null;
            var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            if (drop?.m_drops == null || drop.m_drops.Count == 0) return;

            // scale is 2 to the power (level - 1), at least 1: level 1 gives 1, level 2 gives 2,
            // level 3 gives 4.
            var scale = Mathf.Max(1, (int)Mathf.Pow(2f, Mathf.Max(1, entry.Level) - 1));

            var items = new List<KeyValuePair<GameObject, int>>();
            var iconHash = VoreNutrition.IconPrefabHash(entry.PrefabHash);
            foreach (var candidate in drop.m_drops)
            {
                if (candidate?.m_prefab == null) continue;
                // Съедобный предмет самого существа уже пошёл в еду.
                if (iconHash != 0 && candidate.m_prefab.name.GetStableHashCode() == iconHash) continue;

                var chance = candidate.m_chance;
                // A level 3 creature with chance 0.3 scales to 1.2, so that item always drops.
                if (candidate.m_levelMultiplier) chance *= scale;
                if (Random.value > chance) continue;

                // Random.Range with int bounds excludes the maximum, so min 1 and max 3 yield 1 or
                // 2.
                var amount = candidate.m_dontScale || Game.instance == null
                    ? Random.Range(candidate.m_amountMin, candidate.m_amountMax)
                    : Game.instance.ScaleDrops(candidate.m_prefab, candidate.m_amountMin, candidate.m_amountMax);
                if (candidate.m_levelMultiplier) amount *= scale;
                // One-per-player drops replace the amount with the current player count.
                if (candidate.m_onePerPlayer && ZNet.instance != null) amount = ZNet.instance.GetNrOfPlayers();
                // The amount is capped at 100 per item.
                amount = Mathf.Min(amount, 100);
                if (amount > 0) items.Add(new KeyValuePair<GameObject, int>(candidate.m_prefab, amount));
            }
            if (items.Count == 0) return;
            // Dropped 0.35 ahead of the head, or of the player's root when there is no head
            // transform.
            var center = _player.m_head != null ? _player.m_head : _player.transform;
            var at = center.position + _player.transform.forward * 0.35f;
            CharacterDrop.DropItems(items, at, 0.25f);
            VorehallaPlugin.Trace($"[drop] items dropped from mouth: {items.Count} ({entry.Prefab})");
        }

        void RebuildSustainedFoods()
        {
            // Rebuilt from the creature stack alone; guests contribute no foods.
            _sustainedFoods.Clear();
            foreach (var entry in _stack)
                VoreNutrition.CollectFoodNames(entry.PrefabHash, _sustainedFoods);
        }

        // ---- жизненный цикл ---------------------------------------------

        /// <summary>Восстановление при появлении: из файла персонажа, иначе из ZDO.</summary>
        public void RestoreOnSpawn()
        {
            // The character file wins and is copied into the ZDO so remote copies see it.
            if (LoadFromProfile())
            {
                SaveToZdo();
            }
            else
            {
                // With no profile, the local skill is reset before the ZDO is read. The skill key
                // below may restore it.
                if (IsLocalPlayer) VoreSkill.Clear();
                LoadFromZdo();
            }

            // The skill key is read after the profile, so its values override the profile's. When
            // it is missing, the current values are written out.
            if (IsLocalPlayer && !LoadSkill()) SaveSkill();

            RebuildSustainedFoods();
            var belly = GetComponent<VoreBelly>();
            // Lets the belly jump straight to the restored size.
            if (belly != null) belly.SnapToTarget();
        }

        /// <summary>Смерть: всё содержимое выпускается наружу.</summary>
        public void ClearOnDeath()
        {
            if (_stack.Count > 0)
            {
                var index = 0;
                // Each entry gets the next slot whether or not it spawned. The log counts the
                // entries before the stack is cleared.
                foreach (var entry in _stack) { Spawn(entry, index); index++; }
                VorehallaPlugin.Log.LogInfo($"Death: stomach emptied, released {_stack.Count}.");
            }
            ReleaseGuests();
            _stack.Clear();
            _sustainedFoods.Clear();
            // Removing the profile key stops the character file from restoring the contents.
            // SaveToZdo then writes an empty list.
            _player?.m_customData?.Remove(ProfileKey);
            SaveToZdo();
        }

        static string LocalizedName(CreatureInfo info)
        {
            // Falls back to a generic creature name, then the prefab name, then the raw token when
            // no localization exists.
            if (info == null) return L.Get("vorehalla_msg_creature");
            var token = info.NameToken;
            if (string.IsNullOrEmpty(token)) return info.Prefab;
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        void Message(string text)
        {
            // Only the local player sees messages, and empty texts are dropped.
            if (!IsLocalPlayer || string.IsNullOrEmpty(text)) return;
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

    }
}
