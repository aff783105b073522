/*
 * Builds a small furnace model from WagonModel shapes under a new child of the given parent and
 * attaches this component. Each frame, while Burning holds, the component switches its point light
 * on and spins its blower. Burning follows the power source when Fit got one; otherwise it checks
 * the hopper's inventory for any item whose drop prefab is named Coal. Fit has to create the
 * component, because Update uses the blower and light that only Fit assigns.
 */
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// A small Surtling furnace model with a blower, lit while its power burns. Without a power, a
/// hopper container lights it while it holds Coal.
/// </summary>
internal sealed class SurtlingFurnace : MonoBehaviour
{
    private IFurnacePower power;
    private Container hopper;
    private Transform blower;
    private Light glow;

    /// <summary>
    /// With a power, being occupied and fuelled counts as burning even before the power reports it,
    /// and the hopper is then never read.
    /// </summary>
    internal bool Burning => power != null ? power.IsBurning || power.Occupied && power.HasFuel
        : hopper != null && hopper.GetInventory() != null && hopper.GetInventory().GetAllItems().Any(item => item.m_dropPrefab?.name == "Coal");

    internal static SurtlingFurnace Fit(Transform parent, Vector3 position, float scale, Container hopper,
        IFurnacePower power = null, bool compact = false, ObjectDB db = null)
    {
        var root = WagonModel.Child(parent, compact ? "Compact Surtling furnace" : "Surtling furnace", position);
        root.localScale = Vector3.one * scale;
        var body = new WagonModel(db, root);
        body.Box("iron", 0f, 0.2f, 0f, 0.4f, 0.4f, 0.36f);
        body.Box("dark", 0f, 0.16f, 0.185f, 0.2f, 0.14f, 0.02f);
        body.Cylinder("iron", 0f, 0.52f, -0.06f, 0.06f, 0.24f);
        body.Commit();
        var blower = WagonModel.Child(root, "Furnace blower", new Vector3(0f, 0.2f, -0.2f));
        var fan = new WagonModel(db, blower);
        fan.Cylinder("bronze", 0f, 0f, 0f, 0.12f, 0.04f, new Vector3(90f, 0f, 0f));
        fan.Commit();
        var furnace = root.gameObject.AddComponent<SurtlingFurnace>();
        furnace.power = power; furnace.hopper = hopper; furnace.blower = blower;
        furnace.glow = WagonModel.Child(root, "Furnace glow", new Vector3(0f, 0.16f, 0.3f)).gameObject.AddComponent<Light>();
        furnace.glow.type = LightType.Point; furnace.glow.color = new Color(1f, 0.55f, 0.2f); furnace.glow.range = 2f; furnace.glow.enabled = false;
        return furnace;
    }

    private void Update()
    {
        bool lit = Burning;
        glow.enabled = lit;
        // The blower turns faster as the engine works harder.
        if (lit) blower.Rotate(new Vector3(0f, 0f, 360f * Time.deltaTime * (1f + (power?.EngineLoad ?? 0f))));
    }
}
