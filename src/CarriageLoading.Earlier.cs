/*
 * Loads ammunition into an artillery carriage through an owner-confirmed exchange between peers. A
 * local player's Request takes one round from their inventory and records it as a reservation in
 * the player's custom data. It then sends the request to the carriage owner, and Update resends it
 * every second until a reply arrives. OnLoadRequest on the owner adds the rounds and remembers
 * each player's latest request id, so a repeated request gets the same answer. OnLoadReply clears
 * the reservation and gives the round back if the load was refused. On static turrets with a child
 * crate, the owner also pulls a round from the crate whenever the manned gun is empty.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using static ItemDrop.ItemData;

namespace Solrenia.FieldArtillery
{
    internal sealed class CarriageLoading : MonoBehaviour
    {
        private const string RequestRpc = "solrenia_fieldartillery_load_request_v2";
        private const string ReplyRpc = "solrenia_fieldartillery_load_reply";
        /// <summary>
        /// These delegates call the private Container members that reload the crate inventory from
        /// its stored data and refresh the lid visual.
        /// </summary>
        private static readonly Func<Container, bool> RefreshCrate = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
        private static readonly Action<Container> RefreshCrateLid = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "UpdateUseVisual"));
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// Ids start at the current UTC tick count and rise by one per request, so a later session
        /// starts above ids recorded earlier.
        /// </summary>
        private static long nextRequest = DateTime.UtcNow.Ticks;
        private Gun gun;
        private ZNetView view;
        private Container crate;
        private Player loader;
        private ItemDrop.ItemData pending;
        private long pendingId;
        /// <summary>
        /// These are unscaled-time deadlines: retryAt paces resends and reservation restores, and
        /// checkCrateAt paces crate polling.
        /// </summary>
        private double retryAt, checkCrateAt;
        private string reservationKey;

        private FeedSpec Feed => gun?.Spec?.Feed;

        private void Awake() {
            gun = GetComponent<Gun>();
            view = GetComponent<ZNetView>();
            if (StaticTurrets.IsStatic(gun.m_prefab))
                crate = GetComponentInChildren<Container>();
            if (!view.IsValid())
                return;

            view.Register<ZDOID, long>(RequestRpc, OnLoadRequest);
            view.Register<long, bool>(ReplyRpc, OnLoadReply);
        }

        private void Update() {
            if (!view.IsValid())
                return;
            double now = Time.unscaledTimeAsDouble;
            if (crate != null && view.IsOwner() && now >= checkCrateAt) {
                // The crate is polled every 0.2 seconds, and only by the owner, because only the
                // owner writes the round count.
                checkCrateAt = now + 0.2;
                LoadFromCrate();
            }
            if (now < retryAt)
                return;
            // Resends and restores run at most once per second, whether or not a request is
            // pending.
            retryAt = now + 1d;
            if (pending == null) {
                Player player = Player.m_localPlayer;
                if (player != null)
                    RestoreReservation(player);
            }
            // Only the peer that reserved the round resends it.
            if (pending != null && loader == Player.m_localPlayer)
                Send();
        }

        internal bool Request(Humanoid user, ItemDrop.ItemData selected) {
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer || !view.IsValid() || Feed == null)
                return false;
            bool usesBolts = StaticTurrets.UsesBolts(gun.m_prefab);
            string feedPrefab = Feed.Item.Prefab;
            Inventory inventory = player.GetInventory();
            if (pending == null)
                RestoreReservation(player);

            // Another selected item is accepted only by bolt-fed guns, and then only the two
            // alternate ammo prefabs.
            if (selected != null && selected.m_dropPrefab?.name != feedPrefab) {
                string dropPrefab = selected.m_dropPrefab?.name;
                if (!usesBolts || (dropPrefab != "solrenia_light_ammo" && dropPrefab != "solrenia_bronze_bolt"))
                    return false;
            }
            // With nothing selected, the matching feed item is tried first, then the bolt
            // alternates.
            selected ??= inventory.GetItem(feedPrefab, -1, true)
                ?? (usesBolts ? inventory.GetItem("solrenia_light_ammo", -1, true) ?? inventory.GetItem("solrenia_bronze_bolt", -1, true) : null);
            if (pending != null)
                return Message(player, "Waiting for the carriage to confirm the load.");
            if (gun.LoadingBlocked)
                return Message(player, "Reloading.");
            if (!HasRoom())
                return Message(player, "Ammunition is full.");
            if (selected == null || !inventory.ContainsItem(selected))
                return Message(player, "Required ammo: " + AmmoText.ForMount(gun.Spec) + ".");

            // The request always carries a single-round clone, saved into a 1x1 inventory so it
            // can be rebuilt later.
            ItemDrop.ItemData item = selected.Clone();
            item.m_stack = 1; item.m_equipped = false;
            long id = Interlocked.Increment(ref nextRequest);
            Inventory reservation = new Inventory("Artillery loading", null, 1, 1);
            reservation.AddItem(item);
            ZPackage package = new ZPackage();
            package.Write(id); reservation.Save(package);
            // The package is built before the round is removed; if removal fails, nothing is
            // reserved or sent.
            if (!inventory.RemoveItem(selected, 1))
                return false;
            // The reservation is written before sending, so after a reconnect RestoreReservation
            // brings back the pending load and Update resends it.
            player.m_customData[ReservationKey()] = package.GetBase64();
            loader = player; pending = item; pendingId = id;
            Send();
            return true;
        }

        private void Send() {
            retryAt = Time.unscaledTimeAsDouble + 1d;
            view.InvokeRPC(RequestRpc, loader.GetZDOID(), pendingId);
        }

        private string ReservationKey() {
            var uid = view.GetZDO().m_uid;
            // The key includes the world UID and the carriage's ZDO uid, so each carriage in each
            // world has its own reservation; it is cached after the first call.
            return reservationKey ??= $"solrenia.fieldartillery.load.{ZNet.instance.GetWorldUID()}.{uid.UserID}.{uid.ID}";
        }

        private void RestoreReservation(Player player) {
            if (!player.m_customData.TryGetValue(ReservationKey(), out string data))
                return;
            ZPackage package = new ZPackage(data);
            long id = package.ReadLong();
            Inventory reservation = new Inventory("Artillery loading", null, 1, 1);
            reservation.Load(package);
            List<ItemDrop.ItemData> items = reservation.GetAllItems();
            // Anything other than exactly one item with a stack of 1 is ignored, and the stored
            // entry is left in place.
            if (items.Count != 1 || items[0].m_stack != 1)
                return;
            pendingId = id; pending = items[0]; loader = player;
        }
        /// <summary>
        /// With 2 rounds, 3 per item and a maximum of 4, the sum is 5 &gt; 4, so there is no room.
        /// </summary>
        private bool HasRoom() => gun.Rounds + Feed.RoundsPerItem <= Feed.Most;

        private void LoadFromCrate() {
            // Nothing is taken while someone has the crate open or the local inventory screen is
            // showing it.
            if (crate.IsInUse() || (InventoryGui.instance != null && CurrentContainer(InventoryGui.instance) == crate))
                return;
            if (view.GetZDO().GetInt(ZDOVars.s_inUse) != 0)
                RefreshCrateLid(crate);
            // Crate feeding only happens on a manned, empty gun that is not reloading.
            if (Feed == null || gun.User == 0 || gun.Rounds != 0 || gun.LoadingBlocked)
                return;
            // The crate inventory is reloaded first so the newest stored contents are read.
            RefreshCrate(crate);
            Inventory inventory = crate.GetInventory();
            ItemDrop.ItemData item = inventory.GetItem(Feed.Item.Prefab, -1, true);
            if (item == null && StaticTurrets.UsesBolts(gun.m_prefab))
                item = inventory.GetItem("solrenia_light_ammo", -1, true) ?? inventory.GetItem("solrenia_bronze_bolt", -1, true);
            if (item != null && inventory.RemoveItem(item, 1))
                CompleteLoad();
        }

        private void OnLoadRequest(long sender, ZDOID actor, long request) {
            // Only the owner handles requests, and ids must be positive because a negative value
            // marks a refusal.
            if (!view.IsOwner() || request <= 0L || Feed == null)
                return;
            ZDO actorZdo = ZDOMan.instance.GetZDO(actor);
            // The actor must be a Player ZDO owned by the sending peer, so a peer can only load
            // for its own character.
            if (actorZdo == null || actorZdo.GetOwner() != sender || actorZdo.GetPrefab() != "Player".GetStableHashCode())
                return;
            long playerId = actorZdo.GetLong(ZDOVars.s_playerID);
            if (playerId == 0L)
                return;
            ZDO zdo = view.GetZDO();
            string key = $"solrenia_fieldartillery_load_v2_{playerId}";
            long last = zdo.GetLong(key);
            // Stored value 100 means request 100 was accepted and -100 means it was refused. A
            // retry of 100 gets true or false to match, and any older id gets false.
            if (Math.Abs(last) >= request) {
                view.InvokeRPC(sender, ReplyRpc, request, last == request);
                return;
            }
            bool accepted = !gun.LoadingBlocked && HasRoom();
            // The outcome is recorded before replying, so a lost reply is answered the same way on
            // retry.
            zdo.Set(key, accepted ? request : -request);
            if (accepted)
                CompleteLoad();
            view.InvokeRPC(sender, ReplyRpc, request, accepted);
        }

        private void CompleteLoad() {
            int rounds = gun.Rounds;
            // With 0 rounds and 3 per item, 3 is stored; OnAmmoAdded receives the previous count,
            // 0.
            view.GetZDO().Set(gun.Spec.Keys + "_rounds", rounds + Feed.RoundsPerItem);
            gun.OnAmmoAdded(rounds);
            view.InvokeRPC(ZNetView.Everybody, gun.LoadShowRpc);
        }

        private void OnLoadReply(long sender, long request, bool accepted) {
            // A reply is used only if it matches the pending id and comes from the current owner.
            if (request != pendingId || pending == null || sender != view.GetZDO().GetOwner())
                return;
            ItemDrop.ItemData item = pending;
            Player player = loader;
            pending = null; loader = null;
            if (player == null)
                return;
            player.m_customData.Remove(ReservationKey());
            if (accepted) {
                Message(player, "Loaded " + item.m_shared.m_name + ".");
                return;
            }
            // A refused round goes back to the inventory, or is dropped just above the player if
            // it cannot be added.
            if (!player.GetInventory().AddItem(item))
                ItemDrop.DropItem(item, 1, player.transform.position + Vector3.up, Quaternion.identity);
            Message(player, "The weapon is already loaded or reloading. Ammunition returned.");
        }

        /// <summary>
        /// This always returns false, so Request can return its result directly as a refusal.
        /// </summary>
        private static bool Message(Player player, string text) {
            player.Message(MessageHud.MessageType.Center, text);
            return false;
        }
    }
}
