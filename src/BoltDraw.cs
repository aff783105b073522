/*
 * Animates a crossbow-style bolt being drawn and handles the controls of wheeled gun carriages.
 * BoltDraw keeps the draw's start and finish times, in milliseconds, on the networked object.
 * Every peer's Tick turns those times into a progress value, plays cues, and poses the cords,
 * crank and bolt from that value. CarriageControls installs Harmony patches on wagons, players and
 * guns for towing, unhitching, dismount placement and reloading while mounted. Per carriage, it
 * brakes and freezes a manned carriage in place, and keeps its interaction points resting on the
 * ground.
 */
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    public sealed class BoltDraw:MonoBehaviour,IGunExtra
    {
        /// <summary>
        /// Both keys hold millisecond times from Now; a ready value of zero means no draw is
        /// pending, which Tick uses to start a new one.
        /// </summary>
        const string StartedKey="solrenia.fieldartillery.draw.started";
        const string ReadyKey="solrenia.fieldartillery.draw.ready";
        [SerializeField]Transform bolt;
        [SerializeField]Transform leftCord;
        [SerializeField]Transform rightCord;
        [SerializeField]Transform crank;
        [SerializeField]Vector3 boltHome;
        [SerializeField]float scale;
        [SerializeField]float seconds;
        ZNetView view;
        /// <summary>
        /// Ready time of the last draw whose start cue was played, so the cue sounds once per draw
        /// cycle rather than every frame.
        /// </summary>
        long heardCycle;
        bool wasDrawing;
        bool lastLoaded;
        /// <summary>
        /// Starts at -1 so the first Tick never matches and always calls Pose.
        /// </summary>
        float lastProgress=-1f;
        /// <summary>
        /// Uses the network clock when ZNet exists so all peers measure against the same times,
        /// otherwise local time; scaled to whole milliseconds.
        /// </summary>
        static long Now=>(long)((ZNet.instance==null?Time.timeAsDouble:ZNet.instance.GetTimeSeconds())*1000);
        ZDO State=>view!=null&&view.IsValid()?view.GetZDO():null;
        public bool Busy{ get{ZDO state=State;return state!=null&&state.GetLong(ReadyKey)>Now;} }
        /// <summary>
        /// Example: ready at 5000 and now 3500 gives 1.5 seconds; once the ready time has passed
        /// the Max clamps the result to zero.
        /// </summary>
        internal float SecondsLeft{ get{ZDO state=State;return state==null?0f:Mathf.Max(0f,state.GetLong(ReadyKey)-Now)*.001f;} }

        /// <summary>
        /// The given display object becomes the bolt and its current local position the rest point;
        /// repeating guns draw in 1.65 seconds, others in 3.6. The closing Pose(0,false) leaves the
        /// cords slack and hides the bolt.
        /// </summary>
        internal static void Add(GunBuilder builder,Transform display,float modelScale,bool repeating)
        {
            var draw=builder.Root.gameObject.AddComponent<BoltDraw>();
            draw.bolt=display;
            draw.boltHome=display.localPosition;
            draw.scale=modelScale;
            draw.seconds=repeating?1.65f:3.6f;
            draw.leftCord=builder.Part(builder.Barrel,"bowstring-link",Vector3.zero,Quaternion.identity);
            draw.rightCord=builder.Part(builder.Barrel,"bowstring-link",Vector3.zero,Quaternion.identity);
            draw.crank=builder.Part(builder.Barrel,"bow-draw-crank",new Vector3(.28f,.03f,-.7f)*modelScale,Quaternion.identity);
            draw.crank.localScale=Vector3.one*modelScale;
            draw.Pose(0f,false);
        }

        void Awake(){view=GetComponent<ZNetView>();}
        /// <summary>
        /// Requires a valid networked object, since it writes through State directly; start and
        /// ready are derived from the same now, so their gap always equals the draw time.
        /// </summary>
        internal void StartDraw()
        {
            long now=Now;
            State.Set(StartedKey,now);
            State.Set(ReadyKey,now+(long)(seconds*1000));
        }

        /// <summary>
        /// With shots left the next draw begins at once; otherwise ready is zeroed, and Tick starts
        /// a fresh draw once the gun is loaded again.
        /// </summary>
        internal void AfterShot(int remaining)
        {
            if(remaining>0)StartDraw();
            else State.Set(ReadyKey,0L);
        }

        public void OnLoadShow()
        {
        }

        public void Tick(bool loaded)
        {
            ZDO state=State;
            if(state==null)return;
            // Only the owner starts a draw, so a single set of timestamps is written for all peers
            // to read.
            if(loaded&&state.GetLong(ReadyKey)==0&&view.IsOwner())StartDraw();
            long started=state.GetLong(StartedKey),ready=state.GetLong(ReadyKey),now=Now;
            bool drawing=loaded&&ready>now;
            // The start cue is keyed on the ready value so each new draw plays it once; the
            // completion cue fires on the frame drawing turns false while still loaded.
            if(drawing&&heardCycle!=ready){heardCycle=ready;ShotPresentation.DrawCue(crank.position,false);}
            else if(loaded&&wasDrawing&&!drawing)ShotPresentation.DrawCue(crank.position,true);
            wasDrawing=drawing;
            // Example: started 1000, ready 4600, now 2800 gives 1800/3600 = 0.5. Unloaded or idle
            // poses at 0, a finished draw at 1, and the Max of 1 avoids dividing by zero when
            // start equals ready.
            float progress=!loaded||ready==0?0f:drawing?Mathf.Clamp01((now-started)/Mathf.Max(1f,ready-started)):1f;
            // Re-poses only when load state or progress changes, so an idle gun does no transform
            // work each tick.
            if(loaded!=lastLoaded||!Mathf.Approximately(progress,lastProgress)){lastLoaded=loaded;lastProgress=progress;Pose(progress,loaded);}
        }

        void Pose(float progress,bool loaded)
        {
            // The point where both cords meet slides rearward as progress rises, eased by
            // SmoothStep; at progress 0.5 its z is 0.0625 times scale.
            Vector3 meetPoint=new Vector3(0f,.17f,Mathf.Lerp(.335f,-.21f,Mathf.SmoothStep(0,1,progress)))*scale;
            FitCord(leftCord,new Vector3(-.94f,.17f,.34f)*scale,meetPoint);
            FitCord(rightCord,new Vector3(.94f,.17f,.34f)*scale,meetPoint);
            // The crank makes two full turns backwards across one draw.
            crank.localRotation=Quaternion.Euler(-720f*progress,0,0);
            // The bolt appears only from 72 percent of the draw.
            bool visible=loaded&&progress>=.72f;
            if(bolt.gameObject.activeSelf!=visible)bolt.gameObject.SetActive(visible);
            // It then slides from 0.19 units ahead of home back to home; at progress 0.86 the
            // InverseLerp gives 0.5, leaving an offset of 0.095 times scale.
            if(visible)bolt.localPosition=boltHome+Vector3.forward*.19f*scale*(1f-Mathf.InverseLerp(.72f,1,progress));
        }

        /// <summary>
        /// Places the cord at its attach point facing the target and sets its z scale to the
        /// distance, so the cord spans exactly to the target.
        /// </summary>
        void FitCord(Transform cord,Vector3 attach,Vector3 target)
        {
            Vector3 offset=target-attach;
            cord.SetLocalPositionAndRotation(attach,Quaternion.LookRotation(offset));
            cord.localScale=new Vector3(scale,scale,offset.magnitude);
        }
    }

    public sealed class CarriageControls:MonoBehaviour
    {
        Gun gun;
        ZNetView view;
        Rigidbody body;
        Vagon wagon;
        ConfigurableJoint[] wheelJoints;
        JointDrive[] originalWheelDrives;
        bool wheelsBraked;
        Transform[] interactions;
        Vector3[] interactionOffsets;
        /// <summary>
        /// Static so the Harmony patches, which run outside any instance, share the wagon the local
        /// player is currently towing.
        /// </summary>
        static Vagon activeTow;
        static System.Action<Vagon> detach;
        static HarmonyLib.AccessTools.FieldRef<Player,Vector3> detachOffset;
        static int exitMask;

        /// <summary>
        /// Must run before any patched method is called, because it fills the detach delegate,
        /// field accessor and layer mask those patches read. ReloadWhileMounted gets first priority
        /// so it clears the secondary attack input before other prefixes on SetControls see it.
        /// </summary>
        internal static void Apply(string id)
        {
            var harmony=new HarmonyLib.Harmony(id);
            detach=HarmonyLib.AccessTools.MethodDelegate<System.Action<Vagon>>(HarmonyLib.AccessTools.Method(typeof(Vagon),"Detach"));
            exitMask=LayerMask.GetMask("terrain","Default","static_solid","Default_small","piece","vehicle");
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Vagon),"AttachTo"),postfix:PatchMethod(nameof(TrackTow)));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Vagon),"Detach"),prefix:PatchMethod(nameof(TowReleaseCue)),postfix:PatchMethod(nameof(ClearTow)));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Player),"Update"),prefix:PatchMethod(nameof(ReleaseInput)));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Player),"Interact"),prefix:PatchMethod(nameof(SuppressInteraction)));
            detachOffset=HarmonyLib.AccessTools.FieldRefAccess<Player,Vector3>("m_detachOffset");
            var loadWhileMounted=PatchMethod(nameof(ReloadWhileMounted));
            loadWhileMounted.priority=HarmonyLib.Priority.First;
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Player),nameof(Player.SetControls)),prefix:loadWhileMounted);
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Gun),nameof(Gun.OnGrant)),postfix:PatchMethod(nameof(AimHint)));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Gun),nameof(Gun.OnUseStop)),prefix:PatchMethod(nameof(PrepareDismount)));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Vagon),nameof(Vagon.Interact)),prefix:PatchMethod(nameof(CheckTowAccess)));
        }

        static bool Supported(string prefab)
        {
            return StaticTurrets.SourceOf(prefab) is "solrenia_flint_ballista"  or "solrenia_flametal_pak40" or "solrenia_bronze_polybolos" or "solrenia_iron_cannon" or "solrenia_silver_puckle" or "solrenia_blackmetal_gatling" or "solrenia_surtling_speedboat" or "bf_maxim" or "solrenia_surtling_flame_carriage";
        }

        /// <summary>
        /// Only prefabs carrying both a Gun and a Vagon of a listed kind are changed. The seat is
        /// pulled back so its z is at most 0.86 past the attach point: attach z -1.5 and seat z 0
        /// yields -0.64. The grip and slot sit just outside the wheel track: a wheel at x 0.9 puts
        /// them at -1.11 and +1.11.
        /// </summary>
        internal static void Configure(GameObject prefab)
        {
            if(prefab==null)return;
            var gun=prefab.GetComponent<Gun>();
            var wagon=prefab.GetComponent<Vagon>();
            if(gun==null||wagon==null||!Supported(gun.m_prefab))return;
            var root=prefab.transform;
            var wheel=wagon.m_wheels[0].transform.localPosition;
            float wheelInset=Mathf.Abs(wheel.x)+.21f;
            var attach=wagon.m_attachPoint.localPosition;
            if(gun.m_seat!=null)
            {
                var seat=root.InverseTransformPoint(gun.m_seat.position);
                seat.z=Mathf.Min(seat.z,attach.z+.86f);
                gun.m_seat.position=root.TransformPoint(seat);
            }
            var towHandle=prefab.GetComponentInChildren<Handle>(true);
            var grip=prefab.GetComponentInChildren<Grips>(true);
            var slot=prefab.GetComponentInChildren<Slot>(true);
            prefab.AddComponent<CarriageControls>();
            prefab.AddComponent<CarriageLoading>();
            GroundedHitch.ConfigureControl(towHandle,root,new Vector3(0f,1.19f,attach.z+.13f),new Vector3(1.13f,.86f,.71f));
            GroundedHitch.ConfigureControl(grip,root,new Vector3(-wheelInset,Mathf.Max(1.34f,wheel.y+.7f),-.51f),new Vector3(.86f,.88f,.81f));
            GroundedHitch.ConfigureControl(slot,root,new Vector3(wheelInset,Mathf.Max(1.25f,wheel.y+.65f),.35f),new Vector3(.87f,.86f,.83f));
        }

        /// <summary>
        /// The original wheel drives are kept in the same order as the joints so the brake can
        /// restore each one exactly.
        /// </summary>
        void Awake()
        {
            gun=GetComponent<Gun>(); view=GetComponent<ZNetView>(); body=GetComponent<Rigidbody>(); wagon=GetComponent<Vagon>();
            wheelJoints=wagon.m_wheels.Select(wheel=>wheel.GetComponent<ConfigurableJoint>()).ToArray();
            originalWheelDrives=wheelJoints.Select(joint=>joint.angularYZDrive).ToArray();
            interactions=GetComponentsInChildren<ArtilleryStation>(true).Select(control=>control.transform).ToArray();
            interactionOffsets=interactions.Select(control=>control.localPosition).ToArray();
        }

        /// <summary>
        /// Shared by LateUpdate and BothWheelsSupported; both run on the main thread, and at most
        /// 12 hits are read per cast.
        /// </summary>
        readonly RaycastHit[] groundHits=new RaycastHit[12];
        void LateUpdate()
        {
            var player=Player.m_localPlayer;
            // Skipped when the local player is more than 15 metres away (225 is 15 squared).
            if(player==null||(player.transform.position-transform.position).sqrMagnitude>225f)return;
            // Only the carriage's heading is used, so the interaction points stay upright when the
            // carriage tilts.
            var yaw=Quaternion.Euler(0f,transform.eulerAngles.y,0f);
            for(int index=0;index<interactions.Length;index++)
            {
                Vector3 offset=interactionOffsets[index];
                Vector3 point=transform.position+yaw*offset;
                // Casts from 0.62 above the point down 2.3 metres to find ground beneath each
                // interaction point.
                int hits=Physics.RaycastNonAlloc(point+Vector3.up*.62f,Vector3.down,groundHits,2.3f,exitMask,QueryTriggerInteraction.Ignore);
                for(int i=0;i<hits;i++)
                {
                    var hit=groundHits[i];
                    // Surfaces steeper than a normal y of 0.42 and the carriage's own colliders
                    // are ignored; the point is only ever raised, to ground height plus its offset
                    // height.
                    if(hit.normal.y>=.42f&&!hit.collider.transform.IsChildOf(transform))point.y=Mathf.Max(point.y,hit.point.y+offset.y);
                }
                interactions[index].SetPositionAndRotation(point,yaw);
            }
        }

        bool parked;
        RigidbodyConstraints unparkedConstraints;

        void FixedUpdate()
        {
            // Parking applies only on the owning peer while a gunner is seated and the carriage is
            // not being towed.
            bool parkRequested=view.IsValid()&&view.IsOwner()&&gun.User!=0L&&!wagon.IsAttached();
            SetWheelBrake(parkRequested);
            // The brake is applied as soon as parking is requested, but the position freeze waits
            // until both wheels rest on solid ground.
            SetParkingHold(parkRequested&&BothWheelsSupported());
        }

        /// <summary>
        /// A wheel counts as supported only by a gentle slope belonging to a collider without a
        /// rigidbody and outside this carriage. Any wheel without such a hit fails the check, and
        /// an empty wheel list passes.
        /// </summary>
        bool BothWheelsSupported()
        {
            float contact=gun.Spec.Carriage.WheelRadius+.24f;
            foreach(var wheel in wagon.m_wheels)
            {
                int hits=Physics.RaycastNonAlloc(wheel.position+Vector3.up*.08f,Vector3.down,groundHits,contact,exitMask,QueryTriggerInteraction.Ignore);
                bool supported=false;
                for(int i=0;i<hits;i++)
                {
                    var hit=groundHits[i];
                    if(hit.normal.y>=.45f&&hit.collider.attachedRigidbody==null&&!hit.collider.transform.IsChildOf(transform))
                    {
                        supported=true;
                        break;
                    }
                }
                if(!supported)return false;
            }
            return true;
        }

        void SetParkingHold(bool enabled)
        {
            // The guard keeps a second enable from overwriting the saved constraints with the
            // frozen ones.
            if(parked==enabled)return;
            parked=enabled;
            // Freeze planar translation and all rotation; vertical movement stays free.
            if(enabled)
            {
                unparkedConstraints=body.constraints;
                body.constraints|=RigidbodyConstraints.FreezePositionX|
                    RigidbodyConstraints.FreezePositionZ|
                    RigidbodyConstraints.FreezeRotationX|
                    RigidbodyConstraints.FreezeRotationY|
                    RigidbodyConstraints.FreezeRotationZ;
            }
            else body.constraints=unparkedConstraints;
        }

        void OnDisable()
        {
            // Disposal can destroy the rigidbody before a final FixedUpdate.
            // Release on the way out only while it still exists.
            if(body){SetParkingHold(false);SetWheelBrake(false);}
        }

        /// <summary>
        /// Braking swaps in a damping drive scaled to mass, for example mass 200 gives damper 1600
        /// and maximum force 2000, and releasing restores each saved drive.
        /// </summary>
        void SetWheelBrake(bool enabled)
        {
            if(wheelsBraked==enabled)return;
            wheelsBraked=enabled;
            for(int index=0;index<wheelJoints.Length;index++)
            {
                var joint=wheelJoints[index];
                var drive=enabled?new JointDrive{positionDamper=body.mass*8f,maximumForce=body.mass*10f}:originalWheelDrives[index];
                joint.angularYZDrive=drive;
            }
        }

        /// <summary>
        /// Runs after AttachTo and records the tow only when the local player is the one attached
        /// to a carriage that has these controls.
        /// </summary>
        static void TrackTow(Vagon __instance)
        {
            var player=Player.m_localPlayer;
            if(player==null||!__instance.IsAttached(player))return;
            if(__instance.GetComponent<CarriageControls>()==null)return;
            VehicleUse.HitchCue(__instance,true);
            activeTow=__instance;
            player.Message(MessageHud.MessageType.Center,Localization.instance.Localize("$KEY_Use to unhitch."));
        }

        /// <summary>
        /// Runs before Detach so IsAttached still reports the player while the release cue plays.
        /// </summary>
        static void TowReleaseCue(Vagon __instance)
        {
            var player=Player.m_localPlayer;
            if(player!=null&&__instance.IsAttached(player)&&__instance.GetComponent<CarriageControls>()!=null)VehicleUse.HitchCue(__instance,false);
        }

        static void ClearTow(Vagon __instance)
        {
            if(activeTow==__instance)activeTow=null;
        }

        /// <summary>
        /// Runs before each Player.Update, but only reacts to a Use press by the local player who
        /// is towing or manning a supported gun.
        /// </summary>
        static void ReleaseInput(Player __instance)
        {
            if (__instance!=Player.m_localPlayer) return;
            if (activeTow==null&&!Supported(Gun.Manned?.m_prefab)) return;
            if (!ZInput.GetButtonDown("Use")&&!ZInput.GetButtonDown("JoyUse")) return;
            HandleUsePress(__instance);
        }

        internal static bool InputBlocked() { return VehicleUse.InputBlocked(); }

        /// <summary>
        /// Unhitching takes precedence over dismounting. Either way the frame is recorded so
        /// SuppressInteraction skips the game's own Interact for the same press.
        /// </summary>
        static void HandleUsePress(Player player)
        {
            if(InputBlocked())return;
            if(TryReleaseTow(player))
            {
                consumedUseFrame=Time.frameCount;
                return;
            }
            if(!Supported(Gun.Manned?.m_prefab))return;
            consumedUseFrame=Time.frameCount;
            player.StopDoodadControl();
        }

        static void AimHint(Gun __instance)
        {
            if(Gun.Manned!=__instance||!Supported(__instance.m_prefab)||Player.m_localPlayer==null)return;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,Localization.instance.Localize("$KEY_SecondaryAttack to load. $KEY_Use to dismount."));
        }

        /// <summary>
        /// Returning false skips Vagon.Interact. Hold interactions, carriages without these
        /// controls and gunners who cannot be found let towing proceed.
        /// </summary>
        static bool CheckTowAccess(Vagon __instance,Humanoid character,bool hold)
        {
            var controls=__instance.GetComponent<CarriageControls>();
            if(hold||controls==null||controls.gun==null||controls.gun.User==0L||Player.GetPlayer(controls.gun.User)==null)return true;
            character.Message(MessageHud.MessageType.Center,"The gunner must dismount before towing.");
            return false;
        }

        /// <summary>
        /// Runs before OnUseStop for the local player leaving the seat. Carriages search sideways
        /// by wheel track plus 0.72 (a wheel at x 0.9 gives 1.62); static turrets use the seat's
        /// facing and 0.76. A found exit is stored in the seat's local space as the player's detach
        /// offset.
        /// </summary>
        static void PrepareDismount(Gun __instance,Player player)
        {
            var seat=__instance.m_seat;
            var controls=__instance.GetComponent<CarriageControls>();
            if(player!=Player.m_localPlayer||seat==null||player.GetAttachPoint()!=seat)return;
            Transform root=__instance.transform,heading;float width;
            if(controls!=null){heading=root;width=Mathf.Abs(controls.wagon.m_wheels[0].transform.localPosition.x)+.72f;}
            else if(StaticTurrets.IsStatic(__instance.m_prefab)){heading=seat;width=.76f;}
            else return;
            if(TryFindExit(player,seat,root,heading,width,out Vector3 exit)) detachOffset(player)=seat.InverseTransformPoint(exit);
        }

        /// <summary>
        /// Tries left, right, then straight behind, and returns the first that passes. Each needs
        /// nearby gentle ground not belonging to the gun or player, a clear capsule from 0.495 to
        /// 1.475 above the ground, and an unobstructed line from seat height to that point.
        /// </summary>
        static bool TryFindExit(Player player,Transform seat,Transform root,Transform heading,float width,out Vector3 exit)
        {
            Vector3 side=Vector3.ProjectOnPlane(heading.right,Vector3.up).normalized;
            Vector3 rear=-Vector3.ProjectOnPlane(heading.forward,Vector3.up).normalized;
            Vector3[] directions={-side*width+rear*.24f,side*width+rear*.24f,rear*1.15f};
            foreach(var direction in directions)
            {
                var hits=Physics.RaycastAll(seat.position+direction+Vector3.up,Vector3.down,2.1f,exitMask,QueryTriggerInteraction.Ignore);
                var hit=hits.Where(value=>!value.collider.transform.IsChildOf(root)&&!value.collider.transform.IsChildOf(player.transform)).OrderBy(value=>value.distance).FirstOrDefault();
                if(hit.collider==null||hit.normal.y<.65f)continue;
                var feet=hit.point+Vector3.up*.055f;
                var head=feet+Vector3.up*.44f;
                if(Physics.OverlapCapsule(head,feet+Vector3.up*1.42f,.32f,exitMask,QueryTriggerInteraction.Ignore).Any(collider=>!collider.transform.IsChildOf(player.transform)))continue;
                Vector3 span=head-(seat.position+Vector3.up*.44f);
                // head-span equals the seat position raised 0.44, so this ray runs from the seat
                // to the candidate point.
                if(Physics.RaycastAll(head-span,span.normalized,span.magnitude,exitMask,QueryTriggerInteraction.Ignore).Any(value=>!value.collider.transform.IsChildOf(root)&&!value.collider.transform.IsChildOf(player.transform)))continue;
                exit=feet;return true;
            }
            // On failure the detach offset is left untouched.
            exit=Vector3.zero;return false;
        }

        /// <summary>
        /// While manning a supported gun, secondary attack never reaches normal handling; a press
        /// loads the gun instead unless input is blocked.
        /// </summary>
        static void ReloadWhileMounted(Player __instance,ref bool secondaryAttack,ref bool secondaryAttackHold)
        {
            var gun=Gun.Manned;
            if(__instance!=Player.m_localPlayer||gun==null||!Supported(gun.m_prefab))return;
            bool pressed=secondaryAttack;
            secondaryAttack=false;secondaryAttackHold=false;
            if(!pressed||InputBlocked())return;
            gun.LoadFrom(__instance);
        }

        internal static bool TryReleaseTow(Player player)
        {
            if(activeTow==null||!activeTow.IsAttached(player))return false;
            detach(activeTow);
            activeTow=null;
            return true;
        }

        /// <summary>
        /// -1 matches no frame, so nothing is suppressed until a Use press is consumed.
        /// </summary>
        static int consumedUseFrame=-1;

        /// <summary>
        /// Returns false, which skips Interact, only for the local player on the frame a Use press
        /// was consumed.
        /// </summary>
        static bool SuppressInteraction(Player __instance)
        {
            return __instance!=Player.m_localPlayer||!(Time.frameCount==consumedUseFrame);
        }
        /// <summary>
        /// Resolves a patch method on this class by name.
        /// </summary>
        internal static HarmonyLib.HarmonyMethod PatchMethod(string name)
        {
            return new HarmonyLib.HarmonyMethod(typeof(CarriageControls),name);
        }
    }
}
