/*
 * Runs a networked mounted gun. The local player asks the ZDO owner for the gun by RPC and, once
 * granted, aims it from the camera. The player's machine then streams yaw, pitch and trigger to
 * the owner at a throttled rate. The owner checks that input, writes the clamped angles into the
 * ZDO and decides in TickOwner when a shot goes off. For each shot it spends a round, adds heat
 * and sends a shot RPC to every peer, which plays the sound, flash and projectile. Peers that do
 * not control the gun ease their barrel toward the stored angles. The static Manned and a Harmony
 * prefix on Player.SetControls route the local attack input to the gun being used.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

sealed class Gun : MonoBehaviour, IDoodadController
{
    /// <summary>
    /// The gun this machine's local player is controlling, or null. OnGrant sets it, OnUseStop
    /// clears it, and ReadTrigger reads it.
    /// </summary>
    internal static Gun Manned { get; private set; }
    internal static readonly int Mask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "piece_nonsolid",
        "terrain", "character", "character_net", "character_noenv", "hitbox", "vehicle", "tree");

    [SerializeField]
    internal string m_prefab;
    [SerializeField]
    internal Transform m_swivel, m_barrel, m_muzzle, m_seat, m_grips;
    [SerializeField]
    Light flash;
    [SerializeField]
    internal AudioSource[] m_voices;
    [SerializeField]
    internal AudioSource m_tail;

    internal MountedGun Spec { get; private set; }
    ZNetView view;
    Rigidbody body;
    IGunExtra[] modules;
    BoltDraw boltDraw;
    MountedFlame flame;
    ShotPresentation presentation;
    GameObject heatSteam;
    Player requestedBy;
    float yaw, pitch;
    /// <summary>
    /// Local Time.time deadlines in seconds. They are never shared, so each peer keeps its own.
    /// </summary>
    float nextInputSend, lastCommand, nextShot, pendingUntil, lampUntil, nextEmptyHint, nextBurn;
    int nextVoice;
    /// <summary>
    /// trigger and triggerSent belong to the controlling player's machine. triggerHeld,
    /// shotSincePress and pendingTap are kept by the owner from received input.
    /// </summary>
    bool automatic, trigger, triggerSent, triggerHeld, shotSincePress, pendingTap, ownedLastTick;
    Vector3 look;
    string takeRpc, grantRpc, releaseRpc, inputRpc, fireRpc, userKey, ammoKey, yawKey, pitchKey, firingKey, heatKey, heatSinceKey, jamKey, shotReadyKey;

    internal bool Busy => modules != null && modules.Any(module => module.Busy);
    /// <summary>
    /// Same as Busy but ignores BoltDraw, so drawing a bolt does not stop more rounds being loaded.
    /// </summary>
    internal bool LoadingBlocked => modules != null && modules.Any(module => !(module is BoltDraw) && module.Busy);
    internal float DrawTimeLeft => boltDraw?.SecondsLeft ?? 0;
    internal int Rounds => IsValid() ? view.GetZDO().GetInt(ammoKey) : 0;
    // The element hash of the rounds in the feed (0 for plain rounds), so loads do not mix elements.
    internal int LoadedAmmoElement { get => IsValid() ? view.GetZDO().GetInt(ammoKey + "_element") : 0; set { if (IsValid()) view.GetZDO().Set(ammoKey + "_element", value); } }
    internal long User => IsValid() ? view.GetZDO().GetLong(userKey) : 0;
    internal bool Firing => IsValid() && view.GetZDO().GetBool(firingKey);
    internal string LoadShowRpc { get; private set; }

    /// <summary>
    /// Stored heat stays flat for CoolAfter seconds after the last shot and then drops linearly.
    /// With heat 60, CoolAfter 2, CoolPerSecond 10 and 5 s idle, the result is 60 - (5 - 2) * 10 =
    /// 30. It never goes below 0.
    /// </summary>
    internal float Temperature {
        get {
            if (!IsValid() || Spec?.Heat == null)
                return 0;
            var data = view.GetZDO();
            // The heat timestamp is stored in milliseconds, so it is converted to seconds before
            // it is compared with Now.
            var idle = (float)(Now - data.GetLong(heatSinceKey) / 1000.0);
            return Mathf.Max(0, data.GetFloat(heatKey) - Mathf.Max(0, idle - Spec.Heat.CoolAfter) * Spec.Heat.CoolPerSecond);
        }
    }

    /// <summary>
    /// Uses network time when ZNet exists, so heat and jam timestamps written by one peer mean the
    /// same on another.
    /// </summary>
    static double Now => ZNet.instance == null ? Time.timeAsDouble : ZNet.instance.GetTimeSeconds();

    /// <summary>
    /// Copies the builder's parts into the serialized fields. Awake looks up Spec by m_prefab, so
    /// m_prefab must be set before Awake runs. m_muzzle is assigned before MakeAudio, which
    /// attaches sources to it.
    /// </summary>
    internal void Configure(MountedGun spec, GunBuilder parts, IModHost host)
    {
        m_prefab = spec.Prefab;
        m_swivel = parts.Swivel;
        m_barrel = parts.Barrel;
        m_muzzle = parts.Muzzle;
        m_seat = parts.Seat;
        m_grips = parts.Grips;
        flash = parts.Flash;

        var sounds = spec.Sounds;
        var clip = Files.Sound(host, sounds.Shot);
        // One source per voice, all playing the shot clip. OnShot cycles through them so quick
        // shots overlap instead of cutting each other off.
        m_voices = new AudioSource[sounds.Voices];
        for (var i = 0; i < m_voices.Length; i++)
            m_voices[i] = MakeAudio(clip, sounds.MaxDistance);
        m_tail = MakeAudio(Files.Sound(host, sounds.Tail), sounds.MaxDistance);
    }

    AudioSource MakeAudio(AudioClip clip, float distance)
    {
        var source = m_muzzle.gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // A spatialBlend of 1 makes the sound fully 3D, fading out by maxDistance.
        source.spatialBlend = 1;
        source.maxDistance = distance;
        source.clip = clip;
        return source;
    }

    internal static void Apply(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"),
            prefix: new HarmonyMethod(typeof(Gun), nameof(ReadTrigger)));
    }

    /// <summary>
    /// Acts only for the local player while they man a gun. It forwards the attack state to the gun
    /// and then clears both flags, so the player does not also attack with their own weapon.
    /// </summary>
    static void ReadTrigger(Player __instance, ref bool attack, ref bool attackHold)
    {
        if (__instance != Player.m_localPlayer || Manned == null)
            return;
        Manned.SetTrigger((attack || attackHold) && !CarriageControls.InputBlocked());
        attack = attackHold = false;
    }

    void Awake()
    {
        Spec = Guns.Find(m_prefab);
        view = GetComponent<ZNetView>();
        // Without a spec or a valid view the component disables itself, so Update never runs
        // against missing keys.
        if (Spec == null || !IsValid())
        {
            enabled = false;
            return;
        }
        body = GetComponent<Rigidbody>();
        // Belt guns fire continuously while the trigger is held; the others fire one pull at a time.
        automatic = Spec.CoalFlame || StaticTurrets.SourceOf(m_prefab) is "bf_maxim" or "solrenia_blackmetal_gatling";
        flame = GetComponent<MountedFlame>();
        modules = GetComponents<IGunExtra>();
        boltDraw = GetComponent<BoltDraw>();
        presentation = GetComponent<ShotPresentation>();
        // Every RPC name and ZDO field is prefixed with Spec.Keys, so different gun kinds keep
        // separate data.
        var key = Spec.Keys;
        takeRpc = key + "_take";
        grantRpc = key + "_grant";
        releaseRpc = key + "_release";
        inputRpc = key + "_aim_input";
        fireRpc = key + "_projectile";
        LoadShowRpc = key + "_load_show";
        userKey = key + "_user";
        ammoKey = key + "_rounds";
        yawKey = key + "_yaw";
        pitchKey = key + "_pitch";
        firingKey = key + "_firing";
        heatKey = key + "_heat";
        heatSinceKey = key + "_heat_time";
        jamKey = key + "_jam";
        // Only static turrets get a shared shot-ready timestamp. When the key is null,
        // ObserveAuthority does nothing and TickOwner skips writing the timestamp.
        shotReadyKey = StaticTurrets.IsStatic(m_prefab) ? key + "_shot_ready" : null;
        var data = view.GetZDO();
        // The visual aim starts from the stored angles, so a freshly loaded gun does not swing in
        // from zero.
        yaw = data.GetFloat(yawKey);
        pitch = data.GetFloat(pitchKey);
        view.Register<long>(takeRpc, OnTake);
        view.Register<bool>(grantRpc, OnGrant);
        view.Register<long>(releaseRpc, OnRelease);
        view.Register<Vector3>(inputRpc, OnInput);
        view.Register<Vector3, Vector3, long>(fireRpc, OnShot);
        view.Register(LoadShowRpc, OnLoadShow);
        ShotPresentation.SetVanillaAudio(this);

        if (Spec.Heat != null && ZNetScene.instance != null)
        {
            var steam = WagonModel.Child(m_barrel, "Cooling jacket steam",
                Vector3.forward * 0.6f);
            SurtlingEffects.AddSmoke(steam, Vector3.up * 0.17f, "smelter", "charcoal_kiln");
            heatSteam = steam.gameObject;
            heatSteam.SetActive(false);
        }
    }

    /// <summary>
    /// A bolt draw starts only when the feed goes from empty to loaded.
    /// </summary>
    internal void OnAmmoAdded(int previous)
    {
        if (previous == 0)
            boltDraw?.StartDraw();
    }

    /// <summary>
    /// Runs on the requesting player's machine. Using the gun again while manning it gets off. A
    /// repeat request is ignored for 3 s while an answer is pending.
    /// </summary>
    internal void Take(Humanoid user)
    {
        if (user as Player is not { } player || player != Player.m_localPlayer || !IsValid())
            return;
        if (Manned == this)
        {
            player.StopDoodadControl();
            return;
        }
        if (player.GetDoodadController() != null || player.IsAttached() || player.IsEncumbered()
            || !PrivateArea.CheckAccess(transform.position))
            return;
        if (requestedBy == player && Time.time <= pendingUntil)
            return;
        requestedBy = player;
        pendingUntil = Time.time + 3;
        view.InvokeRPC(takeRpc, player.GetPlayerID());
    }

    /// <summary>
    /// Owner-side check. The sender must own the player object and stand within 5 m (25 squared) of
    /// the grips, or of the swivel on a static turret. The lock must be free, already theirs, or
    /// held by a player who can no longer be found.
    /// </summary>
    void OnTake(long sender, long playerId)
    {
        if (!view.IsOwner())
            return;
        var player = Player.GetPlayer(playerId);
        var point = StaticTurrets.IsStatic(m_prefab) ? m_swivel.position : m_grips.position;
        var allowed = player != null && player.GetOwner() == sender && (player.transform.position - point).sqrMagnitude < 25
            && (User == 0 || User == playerId || Player.GetPlayer(User) == null);
        if (allowed)
        {
            view.GetZDO().Set(userKey, playerId);
            // Clears trigger state left over from the previous user, and refreshes lastCommand so
            // TickOwner does not treat the new user as stale.
            triggerHeld = shotSincePress = pendingTap = false;
            lastCommand = Time.time;
        }
        // The answer goes only to the requesting peer.
        view.InvokeRPC(sender, grantRpc, allowed);
    }

    internal void OnGrant(long sender, bool allowed)
    {
        var player = requestedBy;
        requestedBy = null;
        // Accepts only the answer to this machine's own pending request, and only if it comes from
        // the current ZDO owner.
        if (player == null || player != Player.m_localPlayer || sender != view.GetZDO().GetOwner())
            return;
        // A grant that comes too late, or after the player got busy elsewhere, is handed back by a
        // release RPC so the lock is not left held.
        if (!allowed || Time.time > pendingUntil || player.IsAttached() || player.GetDoodadController() != null)
        {
            if (allowed)
                view.InvokeRPC(releaseRpc, player.GetPlayerID());
            else
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        // If the player is towing this carriage, the tow is released first so they are not
        // attached to it twice.
        if (GetComponent<Vagon>() is { } towed && towed.IsAttached(player))
            CarriageControls.TryReleaseTow(player);
        Manned = this;
        trigger = triggerSent = false;
        nextInputSend = 0;
        look = m_muzzle.forward;
        player.StartDoodadControl(this);
        var lying = m_prefab == "solrenia_surtling_speedboat";
        player.AttachStart(m_seat, gameObject, true, false, lying, "crouching", new Vector3(0, 0.12f, -0.4f), null);
    }

    /// <summary>
    /// Clears the lock only when the sender owns the player who holds it.
    /// </summary>
    void OnRelease(long sender, long playerId)
    {
        if (view.IsOwner() && User == playerId && Player.GetPlayer(playerId) is { } player && player.GetOwner() == sender)
            ClearUser();
    }

    void ClearUser()
    {
        var data = view.GetZDO();
        data.Set(userKey, 0L);
        data.Set(firingKey, false);
        triggerHeld = shotSincePress = pendingTap = false;
    }

    public void OnUseStop(Player player)
    {
        if (Manned != this)
            return;
        Manned = null;
        trigger = false;
        if (IsValid())
        {
            // trigger is already false, so this last input tells the owner to stop firing before
            // the release arrives.
            SendInput();
            view.InvokeRPC(releaseRpc, player.GetPlayerID());
        }
        if (player.GetAttachPoint() == m_seat)
            player.AttachStop();
        if (m_tail != null && m_tail.clip != null && m_tail.volume > 0)
            m_tail.Play();
    }

    /// <summary>
    /// look is used by Aim only when there is no game camera.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) => look = lookDir;
    public Vector3 GetPosition() => m_grips.position;
    public Component GetControlledComponent() => m_barrel;
    public bool IsValid() => view != null && view.IsValid();

    /// <summary>
    /// A change of trigger state is sent at once instead of waiting for the next throttled send.
    /// </summary>
    internal void SetTrigger(bool down)
    {
        trigger = down;
        if (triggerSent != trigger && IsValid())
            SendInput();
    }

    internal void LoadFrom(Humanoid user) => GetComponent<CarriageLoading>()?.Request(user, null);

    void SendInput()
    {
        // Throttles the regular send to about 12 times a second.
        nextInputSend = Time.time + 0.085f;
        triggerSent = trigger;
        // Packs yaw, pitch and the trigger as 1 or 0 into one Vector3.
        view.InvokeRPC(inputRpc, new Vector3(yaw, pitch, trigger ? 1 : 0));
    }

    void OnInput(long sender, Vector3 input)
    {
        // Only the current user's peer is heard, and NaN or infinite angles are dropped before
        // clamping.
        if (!view.IsOwner() || Player.GetPlayer(User)?.GetOwner() != sender || float.IsNaN(input.x) || float.IsInfinity(input.x)
            || float.IsNaN(input.y) || float.IsInfinity(input.y))
            return;
        var data = view.GetZDO();
        ObserveAuthority(data);
        data.Set(yawKey, Mathf.Clamp(input.x, -Spec.Traverse.Side, Spec.Traverse.Side));
        data.Set(pitchKey, Mathf.Clamp(input.y, -Spec.Traverse.Down, Spec.Traverse.Up));
        lastCommand = Time.time;
        var down = input.z > 0.5f;
        // pendingTap remembers a fresh press on a single-shot gun that could fire right now. A tap
        // released before the owner's next tick still fires.
        if (down && !triggerHeld && !automatic && Rounds > 0 && !Busy && Time.time >= nextShot
            && (Spec.Heat == null || data.GetLong(jamKey) <= Now * 1000))
            pendingTap = true;
        triggerHeld = down;
        // Letting go re-arms single-shot guns for the next pull.
        if (!triggerHeld)
            shotSincePress = false;
    }

    void Update()
    {
        if (!IsValid())
            return;
        var data = view.GetZDO();
        // The controlling machine aims by itself. Every other peer moves toward the stored angles
        // at twice the traverse speed.
        if (Manned == this)
        {
            Aim();
            if (Time.time >= nextInputSend)
                SendInput();
        }
        else
        {
            var speed = Spec.Traverse.Speed * Time.deltaTime * 2;
            yaw = Mathf.MoveTowardsAngle(yaw, data.GetFloat(yawKey), speed);
            pitch = Mathf.MoveTowards(pitch, data.GetFloat(pitchKey), speed);
        }
        m_swivel.localRotation = Quaternion.Euler(0, yaw, 0);
        m_barrel.localRotation = Quaternion.Euler(-pitch, yaw, 0);
        if (view.IsOwner())
        {
            ObserveAuthority(data);
            TickOwner();
        }
        else
        {
            // Resetting this on loss of ownership makes ObserveAuthority run again if ownership
            // comes back.
            ownedLastTick = false;
            pendingTap = false;
        }
        if (flash != null && flash.enabled && Time.time >= lampUntil)
            flash.enabled = false;
        if (heatSteam != null)
        {
            var hot = Temperature >= Spec.Heat.SteamFrom;
            if (heatSteam.activeSelf != hot)
                heatSteam.SetActive(hot);
        }
        foreach (var module in modules)
            module.Tick(Rounds > 0);
    }

    // The existing host can disconnect while a player holds or lends the gun. The peer that takes
    // it over only sees the shared lock, therefore ordinary rate checks must not use timings that
    // belong to another authority.
    void ObserveAuthority(ZDO state)
    {
        if (shotReadyKey == null || ownedLastTick)
            return;
        ownedLastTick = true;
        lastCommand = Time.time;
        triggerHeld = shotSincePress = pendingTap = false;
        nextShot = Time.time + Mathf.Max(0, (float)(state.GetLong(shotReadyKey) * 0.001 - Now));
    }

    void Aim()
    {
        var dir = GameCamera.instance == null ? look : GameCamera.instance.transform.forward;
        if (dir.sqrMagnitude < 0.01f)
            return;
        // Converts to the gun's local space, so traverse limits apply relative to the carriage.
        dir = transform.InverseTransformDirection(dir.normalized);
        var traverse = Spec.Traverse;
        // For a local direction of (1, 0, 1), normalized, wanted is 45° and elevation is 0°.
        var wanted = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        var elevation = Mathf.Asin(Mathf.Clamp(dir.y, -1, 1)) * Mathf.Rad2Deg;
        var step = traverse.Speed * Time.deltaTime;
        // DeltaAngle wraps the result into -180..180, the range that the clamp and the ZDO values
        // use.
        yaw = Mathf.DeltaAngle(0, Mathf.MoveTowardsAngle(yaw, Mathf.Clamp(wanted, -traverse.Side, traverse.Side), step));
        pitch = Mathf.MoveTowards(pitch, Mathf.Clamp(elevation, -traverse.Down, traverse.Up), step);
    }

    /// <summary>
    /// The lock goes stale if the holder is gone or dead, more than 8 m (64 squared) from the seat,
    /// or silent for 4 s. Firing also needs input from within the last 0.65 s.
    /// </summary>
    void TickOwner()
    {
        var data = view.GetZDO();
        var holder = User == 0 ? null : Player.GetPlayer(User);
        var stale = holder == null || holder.IsDead() || (holder.transform.position - m_seat.position).sqrMagnitude > 64
            || Time.time - lastCommand > 4;
        if (stale && User != 0)
            ClearUser();
        var notJammed = Spec.Heat == null || data.GetLong(jamKey) <= Now * 1000;
        var fresh = Time.time - lastCommand <= 0.65f;
        if (!fresh)
            pendingTap = false;
        var firing = !stale && (triggerHeld || pendingTap) && fresh && !Busy && notJammed;
        // A single-shot gun fires once per press. shotSincePress blocks a further shot until the
        // trigger is released.
        var blazing = firing && Rounds > 0 && (automatic || !shotSincePress);
        // The stored flag is what other peers read through Firing.
        if (data.GetBool(firingKey) != blazing)
            data.Set(firingKey, blazing);
        if (!firing || Time.time < nextShot)
            return;
        if (Rounds == 0)
        {
            // The empty hint appears at most every 2 s, and only on the holder's own machine.
            if (Time.time >= nextEmptyHint && holder == Player.m_localPlayer)
            {
                nextEmptyHint = Time.time + 2;
                holder.Message(MessageHud.MessageType.Center, "Empty. Load " + AmmoText.ForMount(Spec) + ".");
            }
            return;
        }
        if (!blazing)
            return;
        // After a tap whose trigger is already up, this stays false, so the next press fires
        // again.
        shotSincePress = triggerHeld;
        pendingTap = false;
        // Shot spacing in seconds: 600 rounds per minute gives 0.1 s. The Max(1) keeps the
        // division finite.
        var due = 60 / Mathf.Max(1, Spec.Fire.RoundsPerMinute());
        nextShot = Time.time + due;
        if (shotReadyKey != null)
            data.Set(shotReadyKey, (long)((Now + due) * 1000));
        if (flame != null)
        {
            // A flame gun spends a round only when SpendPulse says so, and sends no projectile.
            if (flame.SpendPulse(data, due))
                data.Set(ammoKey, Rounds - 1);
            flame.Burn(holder);
            return;
        }
        var left = Rounds - 1;
        data.Set(ammoKey, left);
        boltDraw?.AfterShot(left);
        AddHeat(holder);
        // Above 0.3 m/s (0.09 squared) the carriage counts as moving and uses the wider spread.
        var spread = body != null && body.linearVelocity.sqrMagnitude > 0.09f ? Spec.Fire.MovingSpread : Spec.Fire.Spread;
        var disturb = Random.insideUnitCircle * spread;
        // A random point within a circle of radius spread tilts the shot that many degrees off the
        // muzzle axis.
        var direction = m_muzzle.rotation * Quaternion.Euler(disturb.y, disturb.x, 0) * Vector3.forward;
        view.InvokeRPC(ZNetView.Everybody, fireRpc, m_muzzle.position, direction, User);
    }

    /// <summary>
    /// Each shot adds 12 to the decayed temperature and restarts the cooling timer. Reaching JamAt
    /// jams the gun for JamSeconds. From BurnFrom, the holder takes 3 fire damage at most once a
    /// second.
    /// </summary>
    void AddHeat(Player player)
    {
        var heat = Spec.Heat;
        if (heat == null)
            return;
        var data = view.GetZDO();
        var now = (long)(Now * 1000);
        var next = Temperature + 12;
        data.Set(heatKey, next);
        data.Set(heatSinceKey, now);
        if (next >= heat.JamAt)
            data.Set(jamKey, now + (long)(heat.JamSeconds * 1000));
        if (next >= heat.BurnFrom && Time.time >= nextBurn)
        {
            nextBurn = Time.time + 1;
            var hit = new HitData { m_point = player.transform.position, m_blockable = false, m_dodgeable = false };
            hit.m_damage.m_fire = 3;
            player.Damage(hit);
        }
    }

    void OnShot(long sender, Vector3 point, Vector3 direction, long playerId)
    {
        // Only shots announced by the current ZDO owner are played.
        if (sender != view.GetZDO().GetOwner())
            return;
        if (m_voices.Length > 0)
        {
            var voice = m_voices[nextVoice++ % m_voices.Length];
            if (voice.clip != null)
                voice.Play();
        }
        if (flash != null)
        {
            flash.enabled = true;
            lampUntil = Time.time + 0.055f;
        }
        if (Manned == this && Spec.Heat != null && Player.m_localPlayer != null)
        {
            var heat = Temperature;
            // Each band is 12.5 wide, just over one shot's heat, so each warning shows about once
            // as heat rises through it.
            if (heat >= Spec.Heat.JamAt && heat < Spec.Heat.JamAt + 12.5f)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Jammed. Let the gun cool.");
            else if (heat >= Spec.Heat.BurnFrom && heat < Spec.Heat.BurnFrom + 12.5f)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "The gun is overheating.");
        }
        ShotPresentation.Launch(this, presentation, point, direction, playerId, view.IsOwner());
    }

    /// <summary>
    /// Releases control so the local player is not left attached to a destroyed gun.
    /// </summary>
    void OnDestroy()
    {
        if (Manned == this && Player.m_localPlayer != null)
            Player.m_localPlayer.StopDoodadControl();
    }

    /// <summary>
    /// Plays the load effects on every peer. Flame guns use a hammer sound and the rest a reload
    /// cue.
    /// </summary>
    void OnLoadShow(long sender)
    {
        foreach (var module in modules)
            module.OnLoadShow();
        if (Spec.CoalFlame)
            NativeAudio.Cue("sfx_build_hammer_metal", m_swivel.position, 0.45f);
        else
            ShotPresentation.ReloadCue(m_muzzle.position, StaticTurrets.UsesBolts(m_prefab));
    }
}
