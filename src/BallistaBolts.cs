/*
 * Registers the bronze bolt ammunition through Guns.RegisterAmmo: made at the forge in batches of
 * 10, with its cost of 10 wood and 10 bronze supplied by a callback.
 */
namespace Solrenia.FieldArtillery;

/// <summary>The bronze bolt ammunition shared by several mountings.</summary>
internal static class BallistaBolts
{
    internal static void Register(IModHost host) => Guns.RegisterAmmo(host, new()
    {
        Prefab = "solrenia_bronze_bolt", Name = "Bronze Bolt",
        Description = "For the Flint Hunting Crossbow, Meadows Siege Crossbow, " +
            "Troll Hunter Crossbow, Flint Ballista, Bronze Polybolos, their fixed " +
            "turrets, and the Surtling Speedboat's bow gun.",
        Look = "BoltIron", Model = "bronze-ammo", Icon = "bronze-ammo",
        Weight = .1f, MaxStack = 100, Batch = 10, Station = "forge",
        Cost = () => "Wood:10,Bronze:10"
    });
}
