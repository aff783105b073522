/*
 * Makes heavy crossbow bolts by copying the arbalest's blackmetal projectile, with each copy keyed
 * by an ammo item id and a pierce value. BuildProjectiles fills that table once and NetworkPrefabs
 * hands the prefabs out. At fire time ConfigureShot swaps a matching ammo item for a one-shot copy
 * that launches the heavy bolt. BuildBolt builds the bolt model both for the projectiles and for
 * the weapon rail, where it also places the muzzle marker.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>Heavy bolt projectiles and bolt model for the Troll Hunter crossbow.</summary>
    internal static class HandheldTrollHunter
    {
        internal const string Id = "solrenia_troll_hunter_crossbow";
        internal const string Art = "troll-hunter-crossbow";
        internal const string Muzzle = "Troll Hunter bolt tip";
        internal const float BasePierce = 150f;
        internal const float BronzeBoltBonus = 25f;
        private static readonly Vector3 BoltScale = new Vector3(1.75f, 1.45f, 1.35f);
        /// <summary>
        /// Maps an ammo item id to its projectile prefab and pierce damage. It is filled only by
        /// BuildProjectiles.
        /// </summary>
        private static readonly Dictionary<string, (GameObject Prefab, float Pierce)> Rounds =
            new Dictionary<string, (GameObject, float)>();
        /// <summary>
        /// MemberwiseClone makes a shallow copy, so SharedData fields that are not replaced stay
        /// shared with the original.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CloneShared =
            AccessTools.Method(typeof(object), "MemberwiseClone");

        internal static bool UsesHeavyBolts(string id) => id == Id || id == HandheldSiegeCrank.Id;

        internal static IEnumerable<GameObject> NetworkPrefabs { get { foreach (var round in Rounds.Values) yield return round.Prefab; } }

        internal static void BuildProjectiles(ObjectDB db, IModHost host, ZNetScene scene, Transform holder)
        {
            // Builds the rounds only once. A missing donor leaves the table empty, so a later call
            // tries again.
            if (Rounds.Count != 0) return;
            GameObject donor = scene.GetPrefab("arbalest_projectile_blackmetal");
            void AddRound(string item, string metal, float pierce, string mesh)
            {
                // The donor's own meshes are hidden and the scaled bolt model is shown and hidden
                // in their place.
                GameObject round = Object.Instantiate(donor, holder, false);
                round.name = "solrenia_troll_hunter_crossbow_" + metal + "_bolt";
                foreach (MeshRenderer renderer in round.GetComponentsInChildren<MeshRenderer>(true))
                    renderer.enabled = false;
                GameObject visual = BuildBolt(db, host, round.transform, mesh, true);
                Projectile projectile = round.GetComponent<Projectile>();
                projectile.m_visual = visual; projectile.m_hideOnHit = visual;
                projectile.m_gravity = 11f; projectile.m_respawnItemOnHit = false;
                Rounds.Add(item, (round, pierce));
            }
            if (donor == null) return;
            AddRound("solrenia_light_ammo", "flint", 0f, "light-ammo");
            AddRound("solrenia_bronze_bolt", "bronze", BronzeBoltBonus, "bronze-ammo"); // 175 platform pierce
        }

        // Builds the scaled bolt mesh. Projectiles anchor it behind their tip;
        // otherwise it sits on the crossbow rail and a tip marker is added.
        internal static GameObject BuildBolt(ObjectDB db, IModHost host, Transform root, string mesh, bool rootAtTip)
        {
            GameObject visual = ItemModel.BuildModel(db, host, root, mesh);
            Bounds bounds = visual.GetComponent<MeshFilter>().sharedMesh.bounds;
            // At the tip, the model is moved back by its scaled front extent so its front ends at
            // the root. Otherwise it is placed at a fixed spot on the rail.
            Vector3 anchor = rootAtTip ? Vector3.back * bounds.max.z * BoltScale.z :
                new Vector3(0f, 0.105f, 0.096f);
            visual.transform.localPosition = anchor - Vector3.up * bounds.center.y * BoltScale.y;
            visual.transform.localScale = BoltScale;
            if (!rootAtTip)
                WagonModel.Child(root, Muzzle, anchor + Vector3.forward * bounds.max.z * BoltScale.z);
            return visual;
        }

        internal static void ConfigureShot(ref ItemDrop.ItemData ammo)
        {
            // Ammo without a heavy bolt entry leaves the reference unchanged.
            if (ammo?.m_dropPrefab?.name is not { } id || !Rounds.TryGetValue(id, out var round)) return;
            // Work on a throwaway inventory item. Replacing the inventory item's
            // shared attack would make the later "used ammo" check fail and bounce
            // both customized crossbow ammo and ordinary arrows back into the pack.
            ammo = ammo.Clone();
            ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(ammo.m_shared, null);
            // The new Attack sets only the projectile and zeroes velocity, accuracy and hit noise.
            // Its other fields take the Attack defaults.
            shared.m_attack = new Attack
            {
                m_attackProjectile = round.Prefab,
                m_projectileVel = 0f,
                m_projectileVelMin = 0f,
                m_projectileAccuracy = 0f,
                m_projectileAccuracyMin = 0f,
                m_attackHitNoise = 0f
            };
            // Pierce becomes 150 for the flint round and 175 for the bronze round.
            shared.m_damages = new HitData.DamageTypes { m_pierce = round.Pierce };
            ammo.m_shared = shared;
        }
    }
}
