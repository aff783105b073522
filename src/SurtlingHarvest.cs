/*
 * Lets a player harvest trees, rocks and brush with a tool and route the material drops into a
 * cargo inventory or their own. Apply wraps the resource damage RPCs so that a hit made by Strike
 * sets a shared collector id while the RPC runs; any material ItemDrop that wakes during that
 * window is stamped with that id. FindTarget picks what the aim ray touches, Strike damages it,
 * and Collect later pulls stamped drops within range into storage. SurtlingBrush adds trigger
 * contacts to small brush prefabs and burns brush in a cone with line-of-sight checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class SurtlingHarvest
    {
        /// <summary>
        /// Fixed resource damage used by Strike for saw (chop) and pick hits; creature hits use the
        /// tool's own damage instead.
        /// </summary>
        internal const float ChopDamage = 180f, PickDamage = 165f;
        private const string CollectorKey="solrenia.fieldartillery.harvest.collector";
        private const float CollectRadius=15f;
        /// <summary>
        /// Hash placed in HitData.m_statusEffectHash by Strike so that BeginDrops can tell this
        /// tool's resource hits from every other hit.
        /// </summary>
        private static readonly int ToolHit=StringExtensionMethods.GetStableHashCode("solrenia.fieldartillery.harvest.hit");
        private static int hitMask, sawMask;
        private static List<ItemDrop> worldDrops;
        /// <summary>
        /// Attacker id of the tool hit being processed, or ZDOID.None outside such a hit; TagDrop
        /// reads it.
        /// </summary>
        private static ZDOID dropCollector;

        internal static void Apply(Harmony harmony)
        {
            SurtlingBrush.Apply(harmony);
            hitMask=LayerMask.GetMask("Default","static_solid","Default_small","terrain","piece","vehicle","piece_nonsolid","character","character_net","hitbox");
            sawMask=hitMask|LayerMask.GetMask("viewblock");
            // Reads the game's static list of live ItemDrop instances by reflection; Collect scans
            // it, so Apply must run before Collect.
            worldDrops=(List<ItemDrop>)AccessTools.Field(typeof(ItemDrop),"s_instances").GetValue(null);
            // MineRock handles hits in RPC_Hit while the other resource types use RPC_Damage, so
            // the method name is chosen per type.
            foreach(var source in new[]{typeof(TreeBase),typeof(TreeLog),typeof(MineRock),typeof(MineRock5),typeof(Destructible)})
                harmony.Patch(AccessTools.Method(source,source==typeof(MineRock)?"RPC_Hit":"RPC_Damage"),prefix:new HarmonyMethod(typeof(SurtlingHarvest),nameof(BeginDrops)),postfix:new HarmonyMethod(typeof(SurtlingHarvest),nameof(EndDrops)));
            harmony.Patch(AccessTools.Method(typeof(ItemDrop),"Awake"),postfix:new HarmonyMethod(typeof(SurtlingHarvest),nameof(TagDrop)));
        }

        internal static bool FindTarget(Player player,bool saw,out IDestructible target,out RaycastHit contact)
        {
            var eye=player.GetEyePoint();var direction=player.GetAimDir(eye);
            // Saw mode uses a slightly wider, shorter cast that also sees viewblock layers and
            // triggers, so the added brush contacts can be hit; hits are walked nearest first.
            foreach(var hit in Physics.SphereCastAll(eye,saw?0.17f:0.13f,direction,saw?3.2f:3.35f,saw?sawMask:hitMask,saw?QueryTriggerInteraction.Collide:QueryTriggerInteraction.Ignore).OrderBy(hit=>hit.distance))
            {
                if(hit.collider.transform.IsChildOf(player.transform))continue;
                if(saw)
                {
                    var brush=SurtlingBrush.Find(hit.collider);
                    if(brush!=null)
                    {
                        // A brush that may not be cleared here stops the search rather than
                        // letting the cast reach what lies behind it.
                        if(!SurtlingBrush.CanClear(player,brush))break;
                        target=brush;contact=hit;return true;
                    }
                }
                // Only solid colliders on the main mask count as targets or blockers; triggers and
                // viewblock-only hits are passed over.
                if(!hit.collider.isTrigger&&(hitMask&1<<hit.collider.gameObject.layer)!=0)
                {
                    var character=hit.collider.GetComponentInParent<Character>();
                    // A character is rejected when it is the player, dead, or neither an enemy nor
                    // a player with PvP on while this player also has PvP on.
                    if(character)target=character==player||character.IsDead()||!BaseAI.IsEnemy(player,character)&&!((character is Player other)&&other.IsPVPEnabled()&&player.IsPVPEnabled())?null:character;
                    else target=AsResource(hit.collider,saw);
                    // The first solid hit that is not a valid target blocks everything behind it,
                    // so the search ends with no target.
                    if(target==null)break;
                    contact=hit;return true;
                }
            }
            target=null;contact=default;return false;
        }

        /// <summary>
        /// Saw mode accepts trees, logs and tree-like destructibles; pick mode accepts mine rocks
        /// and rock-like destructibles. Destructibles that are built pieces, wear-and-tear
        /// structures or containers are never returned.
        /// </summary>
        private static IDestructible AsResource(Collider collider,bool saw)
        {
            if(saw)
            {
                if(collider.GetComponentInParent<TreeBase>() is TreeBase tree)return tree;
                if(collider.GetComponentInParent<TreeLog>() is TreeLog log)return log;
            }
            else
            {
                if(collider.GetComponentInParent<MineRock5>() is MineRock5 large)return large;
                if(collider.GetComponentInParent<MineRock>() is MineRock rock)return rock;
            }
            var destructible=collider.GetComponentInParent<Destructible>();
            if(destructible==null||destructible.GetComponent<Piece>()!=null||destructible.GetComponent<WearNTear>()!=null||destructible.GetComponent<Container>()!=null)return null;
            var name=Utils.GetPrefabName(destructible.gameObject);
            // Saw accepts a destructible tree type or prefab names ending in "_log", "_log_half"
            // or "_stub", with case ignored.
            if(saw)return destructible.m_destructibleType==DestructibleType.Tree||name.EndsWith("_log",StringComparison.OrdinalIgnoreCase)||name.EndsWith("_log_half",StringComparison.OrdinalIgnoreCase)||name.EndsWith("_stub",StringComparison.OrdinalIgnoreCase)?destructible:null;
            var spawn=destructible.m_spawnWhenDestroyed;
            // Pick accepts names starting with "minerock", "rock" or "stone", or a destructible
            // that spawns a MineRock5 when destroyed.
            return name.StartsWith("minerock",StringComparison.OrdinalIgnoreCase)||name.StartsWith("rock",StringComparison.OrdinalIgnoreCase)||name.StartsWith("stone",StringComparison.OrdinalIgnoreCase)||spawn!=null&&spawn.GetComponent<MineRock5>()!=null?destructible:null;
        }

        internal static void Strike(Player player,ItemDrop.ItemData tool,bool saw,IDestructible target,RaycastHit contact)
        {
            var damage=tool.GetDamage();
            bool creature=target is Character,brush=target is Destructible destructible&&SurtlingBrush.IsBrush(destructible);
            // Creatures take the tool's slash (saw) or pierce (pick); resources take 180 chop,
            // plus 35 generic damage when the target is brush, or 165 pickaxe.
            var hit=new HitData{
                m_damage=creature?saw?new HitData.DamageTypes{m_slash=damage.m_slash}:new HitData.DamageTypes{m_pierce=damage.m_pierce}:saw?new HitData.DamageTypes{m_chop=ChopDamage,m_damage=brush?35f:0f}:new HitData.DamageTypes{m_pickaxe=PickDamage},
                m_hitCollider=contact.collider,m_dir=player.GetAimDir(player.GetEyePoint()),m_point=contact.point,m_toolTier=5,m_hitType=HitData.HitType.PlayerHit,
                m_skill=saw&&creature?Skills.SkillType.Axes:tool.m_shared.m_skillType,m_statusEffectHash=creature?0:ToolHit};
            hit.SetAttacker(player);
            target.Damage(hit);
        }

        /// <summary>
        /// Saves the previous collector in __state so EndDrops can restore it, which keeps nested
        /// damage calls from clearing an outer hit's collector; a null hit or any other hash sets
        /// None.
        /// </summary>
        private static void BeginDrops(HitData hit,out ZDOID __state){__state=dropCollector;dropCollector=hit?.m_statusEffectHash==ToolHit?hit.m_attacker:ZDOID.None;}
        private static void EndDrops(ZDOID __state){dropCollector=__state;}

        private static void TagDrop(ItemDrop __instance,ZNetView ___m_nview)
        {
            var shared=__instance.m_itemData.m_shared;
            // Only non-quest Material drops whose network view is valid and owned here are
            // stamped.
            if(!dropCollector.IsNone()&&!shared.m_questItem&&shared.m_itemType==ItemDrop.ItemData.ItemType.Material&&___m_nview!=null&&___m_nview.IsValid()&&___m_nview.IsOwner())___m_nview.GetZDO().Set(CollectorKey,dropCollector);
        }

        /// <summary>
        /// Cargo is filled first, then the player's inventory up to carry weight; whatever still
        /// does not fit stays on the ground with its stamp cleared.
        /// </summary>
        internal static void Collect(Player player,Inventory cargo)
        {
            var position=player.transform.position;var playerId=player.GetZDOID();
            if(playerId.IsNone())return;
            var inventory=player.GetInventory();
            // Walking from the end keeps the indices not yet visited stable if entries are removed
            // during the loop.
            for(int index=worldDrops.Count-1;index>=0;--index)
            {
                var drop=worldDrops[index];if(drop==null||(drop.transform.position-position).sqrMagnitude>CollectRadius*CollectRadius)continue;
                // Skips drops that are not stamped with this player's id.
                var view=drop.GetComponent<ZNetView>();if(view==null||!view.IsValid()||view.GetZDO().GetZDOID(CollectorKey)!=playerId)continue;
                // A drop owned by another peer is only asked for; it gets collected on a later
                // call once ownership arrives.
                if(!view.IsOwner()){drop.RequestOwn();continue;}
                drop.Load();var item=drop.m_itemData;var original=item.m_stack;
                int sent=cargo==null?0:StackStorage.Store(cargo,item,original);
                if(sent>0)player.Message(MessageHud.MessageType.TopLeft,"Engine pack + "+item.m_shared.m_name,sent,item.GetIcon());
                // Per-unit weight, e.g. a stack of 20 weighing 10 gives 0.5. With 3 weight of room
                // left, weightLimit is 6. Weightless items are limited only by the stack size.
                float unitWeight=original>0?item.GetWeight(-1)/original:0f;
                float weightRoom=player.GetMaxCarryWeight()-inventory.GetTotalWeight();
                int weightLimit=unitWeight>0f?Mathf.FloorToInt(Mathf.Max(0f,weightRoom)/unitWeight):original;
                // The inventory takes at most what remains after cargo and what carry weight
                // allows.
                int kept=StackStorage.Store(inventory,item,Mathf.Min(weightLimit,original-sent));
                if(kept>0)player.ShowPickupMessage(item,kept);
                int remaining=original-sent-kept;
                // A partly stored drop loses its stamp so it is not pulled again, and its stack is
                // rewritten only when some of it was taken.
                if(remaining<=0)view.Destroy();else{view.GetZDO().Set(CollectorKey,ZDOID.None);if(remaining<original)drop.SetStack(remaining);}
            }
        }
    }

    internal static class SurtlingBrush
    {
        /// <summary>
        /// Prefab names treated as clearable brush, compared with case ignored.
        /// </summary>
        private static readonly HashSet<string> BrushNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase){
            "AshlandsBush1","AshlandsBush2","Bush01","Bush01_deepnorth","Bush01_heath","Bush02_en","HoleRock_rootBush1","shrub_2","shrub_2_heath",
            "RaspberryBush","BlueberryBush","CloudberryBush","LingonberryBush","FernAshlands","FernFiddleHeadAshlands",
            "Beech_small1","Beech_small2","FirTree_small","FirTree_small_dead","SnowFirTree_small","YggaShoot_small1",
            "Beech_Sapling","Birch_Sapling","FirTree_Sapling","FirTree_big_Sapling","PineTree_Sapling","Oak_Sapling"};
        private static readonly int Layers=LayerMask.GetMask("Default","Default_small","static_solid","piece","piece_nonsolid","viewblock");
        private static readonly int Cover=LayerMask.GetMask("terrain","piece","Default","static_solid","vehicle","tree");
        /// <summary>
        /// Overlap buffer for Sweep; it is replaced by a larger array whenever a query fills it.
        /// </summary>
        private static Collider[] contacts=new Collider[128];
        private static readonly RaycastHit[] Occluders=new RaycastHit[32];
        /// <summary>
        /// Destructibles already damaged in the current Sweep, so one with several colliders is hit
        /// only once.
        /// </summary>
        private static readonly HashSet<Destructible> Swept=new HashSet<Destructible>();

        internal static void Apply(Harmony harmony)
        {harmony.Patch(AccessTools.Method(typeof(ZNetScene),"Awake"),postfix:new HarmonyMethod(typeof(SurtlingBrush),nameof(AddMissingContacts)));}

        private static void AddMissingContacts(ZNetScene __instance)
        {
            foreach(var name in BrushNames)
            {
                var brush=__instance.GetPrefab(name);
                // Skips a missing prefab, one without a Destructible, or one that already has an
                // enabled collider on the brush layers.
                if(!brush||!brush.GetComponent<Destructible>()||brush.GetComponentsInChildren<Collider>(true).Any(collider=>collider.enabled&&(Layers&1<<collider.gameObject.layer)!=0))continue;
                var renderers=brush.GetComponentsInChildren<MeshRenderer>(true);if(renderers.Length==0)continue;
                // Combines all mesh renderer bounds into one box; the trigger is built at its
                // center and size in the prefab's local space.
                var bounds=renderers[0].bounds;foreach(var renderer in renderers.Skip(1))bounds.Encapsulate(renderer.bounds);
                var contact=WagonModel.Child(brush.transform,"Surtling brush contact",brush.transform.InverseTransformPoint(bounds.center));
                contact.gameObject.layer=LayerMask.NameToLayer("Default_small");
                var collider=contact.gameObject.AddComponent<BoxCollider>();collider.isTrigger=true;collider.size=brush.transform.InverseTransformVector(bounds.size);
            }
        }

        internal static Destructible Find(Collider collider){var target=collider.GetComponentInParent<Destructible>();return IsBrush(target)?target:null;}
        internal static bool IsBrush(Destructible target){return target&&target.GetComponent<WearNTear>()==null&&target.GetComponent<Container>()==null&&BrushNames.Contains(Utils.GetPrefabName(target.gameObject));}
        internal static bool CanClear(Player player,Destructible target){return HandheldFlameScorch.CanScorch(target.transform.position,player.GetPlayerID());}

        internal static void Sweep(Player player,Vector3 origin,Vector3 direction,float range,float coneDot,Transform emitter)
        {
            Swept.Clear();var count=Physics.OverlapSphereNonAlloc(origin,range,contacts,Layers,QueryTriggerInteraction.Collide);
            // A full buffer may mean results were cut off, so it doubles (128 to 256) and queries
            // again until the count fits.
            while(count==contacts.Length){Array.Resize(ref contacts,count*2);count=Physics.OverlapSphereNonAlloc(origin,range,contacts,Layers,QueryTriggerInteraction.Collide);}
            for(int index=0;index<count;++index)
            {var collider=contacts[index];var target=Find(collider);if(target==null||Swept.Contains(target)||!CanClear(player,target))continue;
            // near projects the collider center onto the aim line, clamped to 0..range; edge is
            // the bounds point closest to that spot; upper sits at 65% of the half height above
            // center.
            var bounds=collider.bounds;var middle=bounds.center;var near=Mathf.Clamp(Vector3.Dot(middle-origin,direction),0f,range);var edge=bounds.ClosestPoint(origin+direction*near);var upper=middle+Vector3.up*(bounds.extents.y*0.65f);var point=middle;
            // A candidate fails when nearer than about 0.03, beyond range, outside the cone given
            // by coneDot, or covered; the first one that passes becomes the hit point.
            bool Reaches(Vector3 candidate){var offset=candidate-origin;if(offset.sqrMagnitude<0.001f||offset.sqrMagnitude>range*range||Vector3.Dot(direction,offset.normalized)<coneDot||HasCover(origin,offset,emitter,collider))return false;point=candidate;return true;}
            // Tried in order center, upper, edge; brush where none passes is left alone.
            if(!Reaches(middle)&&!Reaches(upper)&&!Reaches(edge))continue;
            Swept.Add(target);var hit=new HitData{m_hitCollider=collider,m_point=point,m_dir=(point-origin).normalized,m_toolTier=5,m_hitType=HitData.HitType.PlayerHit,m_ranged=true,m_damage=new HitData.DamageTypes{m_fire=80f,m_damage=75f}};
            hit.SetAttacker(player);target.Damage(hit);}
        }

        private static bool HasCover(Vector3 origin,Vector3 offset,Transform emitter,Collider contact)
        {
            int count=Physics.RaycastNonAlloc(origin,offset.normalized,Occluders,offset.magnitude,Cover,QueryTriggerInteraction.Ignore);
            // Cover ignores the target's own collider, anything under the emitter, and other
            // brush, so burning brush does not shield brush behind it.
            for(int index=0;index<count;++index){var collider=Occluders[index].collider;if(collider!=contact&&!collider.transform.IsChildOf(emitter)&&Find(collider)==null)return true;}return false;
        }
    }

    internal static class HaulerArt
    {
        internal static void Build(ObjectDB db,Vagon wagon)
        {
            var furnace=WagonModel.Child(wagon.transform,"Surtling furnace",Vector3.zero);
            // The furnace faces away from the attach point, flattened to the ground plane; an
            // attach point almost straight above or below the origin leaves the rotation
            // unchanged.
            var fore=Vector3.ProjectOnPlane(wagon.m_attachPoint.localPosition,Vector3.up);
            furnace.localRotation=fore.sqrMagnitude>0.01f?Quaternion.LookRotation(-fore):Quaternion.identity;
            var model=new WagonModel(db,furnace);
            // Runs for side -1 and 1, mirroring the bronze boxes and iron bearings across the
            // wagon.
            for(int side=-1;side<=1;side+=2)
            {
                model.Box("bronze",side*0.65f,0.74f,-0.62f,0.063f,0.2f,0.21f);model.Box("bronze",side*0.64f,0.74f,0.6f,0.054f,0.18f,0.17f);
                model.Bearing(side*0.689f,0.746f,-0.63f,0.035f,0.025f,"iron");model.Bearing(side*0.681f,0.746f,0.6f,0.03f,0.017f,"iron");
            }
            model.Commit();
            SurtlingFurnace.Fit(furnace,new Vector3(0.08f,0.68f,-0.49f),0.91f,wagon.m_container);
        }
    }

    internal static class StackStorage
    {
        internal static int Store(Inventory inventory,ItemDrop.ItemData item,int requested)
        {
            if(requested<=0)return 0;
            var shared=item.m_shared;
            // Room is empty slots times the max stack plus free space in matching partial stacks,
            // e.g. 2 empty slots of 50 plus 10 free gives 110.
            int capacity=inventory.GetEmptySlots()*shared.m_maxStackSize+inventory.FindFreeStackSpace(shared.m_name,item.m_worldLevel);
            int amount=Mathf.Min(requested,capacity);
            if(amount<=0)return 0;
            var transfer=item.Clone();transfer.m_stack=amount;transfer.m_equipped=false;
            int before=inventory.CountItems(shared.m_name,item.m_quality);
            if(inventory.AddItem(transfer))return amount;
            // If AddItem reports failure, the change in item count is returned as the amount
            // actually stored.
            return inventory.CountItems(shared.m_name,item.m_quality)-before;
        }
    }
}
