/*
 * Loads a gun's ammunition in one of two ways: a local player asks the gun's owner, or, on fixed
 * emplacements, the owner takes rounds from an attached crate. The player's round is taken from
 * their inventory and saved with a request id in their custom data. Update resends it every second
 * until the owner replies. The owner records the last request id from each player in the gun's
 * ZDO, so a repeated request gets the same answer, and adds the rounds through CompleteLoad. The
 * reply clears the reservation, and if the load was refused the round is given back.
 */
using System;
using System.Linq;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal sealed class CarriageLoading : MonoBehaviour
{
	private const string RequestRpc = "solrenia_fieldartillery_load_request_v3";
	private const string ReplyRpc = "solrenia_fieldartillery_load_reply";
	private static readonly Func<Container, bool> RefreshCrate = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
	private static readonly Action<Container> RefreshCrateLid = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "UpdateUseVisual"));
	private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
	/// <summary>
	/// Seeded with the current tick count and only ever incremented, so request ids keep rising,
	/// which the owner's highest-id-seen check relies on.
	/// </summary>
	private static long nextRequest = DateTime.UtcNow.Ticks;
	private Gun gun;
	private ZNetView view;
	private Container crate;
	private Player loader;
	private ItemDrop.ItemData pending;
	private long pendingId;
	private double retryAt;
	private double checkCrateAt;
	private string reservationKey;
	private FeedSpec Feed => gun?.Spec?.Feed;

	private void Awake()
	{
		gun = GetComponent<Gun>();
		view = GetComponent<ZNetView>();
		// Only fixed emplacements get a crate; elsewhere crate stays null and no auto-loading
		// happens.
		if (StaticTurrets.IsStatic(gun.m_prefab))
		{
			crate = GetComponentInChildren<Container>();
		}
		if (view.IsValid())
		{
			view.Register<ZDOID, long, int>(RequestRpc, OnLoadRequest);
			view.Register<long, bool>(ReplyRpc, OnLoadReply);
		}
	}

	private void Update()
	{
		if (!view.IsValid())
		{
			return;
		}
		double time = Time.unscaledTimeAsDouble;
		if (crate != null && view.IsOwner() && time >= checkCrateAt)
		{
			checkCrateAt = time + 0.2;
			LoadFromCrate();
		}
		// Once a second, picks up any reservation saved on the local player and resends an
		// unanswered request until the owner replies.
		if (!(time < retryAt))
		{
			retryAt = time + 1.0;
			if (pending == null)
			{
				Player player = Player.m_localPlayer;
				if (player != null)
				{
					RestoreReservation(player);
				}
			}
			if (pending != null && loader == Player.m_localPlayer)
			{
				Send();
			}
		}
	}

	internal bool Request(Humanoid user, ItemDrop.ItemData selected)
	{
		if (user is not Player player || player != Player.m_localPlayer || !view.IsValid() || Feed == null)
		{
			return false;
		}
		Inventory inventory = player.GetInventory();
		// Restoring first lets the pending check below see an earlier reservation, so a second
		// round is not taken.
		if (pending == null)
		{
			RestoreReservation(player);
		}
		if (selected != null && !ElementalAmmo.Accepts(gun.Spec, Hash(selected)))
		{
			return false;
		}
		if (pending != null)
		{
			return Message(player, "Waiting for the carriage to confirm the load.");
		}
		if (gun.LoadingBlocked)
		{
			return Message(player, "Reloading.");
		}
		if (gun.Rounds + Feed.RoundsPerItem > Feed.Most)
		{
			return Message(player, "Ammunition is full.");
		}
		// The feed's own item is preferred, then any accepted ammo that mixes with what is loaded.
		selected ??= FindRound(inventory);
		if (selected == null || !inventory.ContainsItem(selected))
		{
			return Message(player, "Required ammo: " + AmmoText.ForMount(gun.Spec) + ".");
		}
		if (!CanMix(Hash(selected)))
		{
			return Message(player, "Use the loaded ammunition before switching types.");
		}
		// This single unequipped copy is what gets reserved, sent and, on refusal, returned.
		ItemDrop.ItemData item = selected.Clone();
		item.m_stack = 1;
		item.m_equipped = false;
		long request = Interlocked.Increment(ref nextRequest);
		Inventory reserved = new("Artillery loading", null, 1, 1);
		reserved.AddItem(item);
		ZPackage package = new();
		package.Write(request);
		reserved.Save(package);
		if (!inventory.RemoveItem(selected, 1))
		{
			return false;
		}
		// The reservation is stored on the player, not only in fields, so RestoreReservation can
		// recover it later.
		player.m_customData[ReservationKey()] = package.GetBase64();
		loader = player;
		pending = item;
		pendingId = request;
		Send();
		return true;
	}

	private void Send()
	{
		retryAt = Time.unscaledTimeAsDouble + 1.0;
		view.InvokeRPC(RequestRpc, loader.GetZDOID(), pendingId, Hash(pending));
	}

	private string ReservationKey()
	{
		ZDOID id = view.GetZDO().m_uid;
		// The world UID and the gun's ZDO id tie the reservation to this one gun in this world.
		return reservationKey ??= "solrenia.fieldartillery.load." + ZNet.instance.GetWorldUID() + "." + id.UserID + "." + id.ID;
	}

	private void RestoreReservation(Player player)
	{
		if (!player.m_customData.TryGetValue(ReservationKey(), out string data))
		{
			return;
		}
		ZPackage package = new(data);
		long request = package.ReadLong();
		Inventory stored = new("Artillery loading", null, 1, 1);
		stored.Load(package);
		var items = stored.GetAllItems();
		// Anything other than exactly one item with a stack of 1 is ignored.
		if (items.Count != 1 || items[0].m_stack != 1)
		{
			return;
		}
		pendingId = request;
		pending = items[0];
		loader = player;
	}

	private static int Hash(ItemDrop.ItemData item)
	{
		return item?.m_dropPrefab?.name.GetStableHashCode() ?? 0;
	}

	private static int Element(int hash)
	{
		// Plain ammo maps to 0 and elemental ammo to its own hash, so plain rounds only mix with a
		// gun whose loaded element is 0.
		return ElementalAmmo.Find(hash) == null ? 0 : hash;
	}

	private bool CanMix(int hash)
	{
		return gun.Rounds == 0 || gun.LoadedAmmoElement == Element(hash);
	}

	private ItemDrop.ItemData FindRound(Inventory inventory)
	{
		ItemDrop.ItemData exact = inventory.GetItem(Feed.Item.Prefab, -1, true);
		if (exact != null && CanMix(Hash(exact)))
		{
			return exact;
		}
		return inventory.GetAllItems().FirstOrDefault((ItemDrop.ItemData item) => ElementalAmmo.Accepts(gun.Spec, Hash(item)) && CanMix(Hash(item)));
	}

	private void LoadFromCrate()
	{
		// Skipped while the crate is in use or shown in the local inventory panel.
		if (crate.IsInUse() || InventoryGui.instance != null && CurrentContainer(InventoryGui.instance) == crate)
		{
			return;
		}
		if (view.GetZDO().GetInt(ZDOVars.s_inUse) != 0)
		{
			RefreshCrateLid(crate);
		}
		// Auto-loading only happens when the gun has a user, is empty and is not reloading, and
		// takes one item per check.
		if (Feed == null || gun.User == 0L || gun.Rounds != 0 || gun.LoadingBlocked)
		{
			return;
		}
		RefreshCrate(crate);
		Inventory inventory = crate.GetInventory();
		ItemDrop.ItemData item = FindRound(inventory);
		if (item != null && inventory.RemoveItem(item, 1))
		{
			CompleteLoad(Hash(item));
		}
	}

	private void OnLoadRequest(long sender, ZDOID actor, long request, int hash)
	{
		if (!view.IsOwner() || request <= 0L || Feed == null)
		{
			return;
		}
		ZDO actorZdo = ZDOMan.instance.GetZDO(actor);
		// Only honoured when the sender owns the Player object it names.
		if (actorZdo == null || actorZdo.GetOwner() != sender || actorZdo.GetPrefab() != "Player".GetStableHashCode())
		{
			return;
		}
		long playerId = actorZdo.GetLong(ZDOVars.s_playerID);
		if (playerId == 0L)
		{
			return;
		}
		ZDO zdo = view.GetZDO();
		// Holds this player's last handled request id, positive if it was accepted and negative if
		// it was refused.
		string key = $"solrenia_fieldartillery_load_v2_{playerId}";
		long seen = zdo.GetLong(key);
		// Repeats and older ids are answered without loading. For example, seen = -42 answers
		// request 42 with false again, and seen = 42 answers request 41 with false.
		if (Math.Abs(seen) >= request)
		{
			view.InvokeRPC(sender, ReplyRpc, request, seen == request);
			return;
		}
		bool accepted = !gun.LoadingBlocked && gun.Rounds + Feed.RoundsPerItem <= Feed.Most && ElementalAmmo.Accepts(gun.Spec, hash) && CanMix(hash);
		zdo.Set(key, accepted ? request : -request);
		if (accepted)
		{
			CompleteLoad(hash);
		}
		view.InvokeRPC(sender, ReplyRpc, request, accepted);
	}

	private void CompleteLoad(int hash)
	{
		int previous = gun.Rounds;
		gun.LoadedAmmoElement = Element(hash);
		// For example, 0 rounds plus 3 per item stores 3; previous lets the gun react to the
		// change.
		view.GetZDO().Set(gun.Spec.Keys + "_rounds", previous + Feed.RoundsPerItem);
		gun.OnAmmoAdded(previous);
		view.InvokeRPC(ZNetView.Everybody, gun.LoadShowRpc);
	}

	private void OnLoadReply(long sender, long request, bool accepted)
	{
		// Once pending is cleared, later duplicate replies fall through here.
		if (request != pendingId || pending == null || sender != view.GetZDO().GetOwner())
		{
			return;
		}
		ItemDrop.ItemData item = pending;
		Player player = loader;
		pending = null;
		loader = null;
		if (player == null)
		{
			return;
		}
		player.m_customData.Remove(ReservationKey());
		if (accepted)
		{
			Message(player, "Loaded " + item.m_shared.m_name + ".");
			return;
		}
		// The refused round goes back into the inventory, or is dropped just above the player if
		// it doesn't fit.
		if (!player.GetInventory().AddItem(item))
		{
			ItemDrop.DropItem(item, 1, player.transform.position + Vector3.up, Quaternion.identity);
		}
		Message(player, "The weapon is already loaded or reloading. Ammunition returned.");
	}

	private static bool Message(Player player, string text)
	{
		player.Message(MessageHud.MessageType.Center, text);
		// Returns false so the refusal paths in Request can return it directly.
		return false;
	}
}
