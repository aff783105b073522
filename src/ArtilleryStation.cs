/*
 * Crew stations look up the Gun above them in the hierarchy on Awake and turn look-and-use input
 * into calls on it. The grips hand over control, the loading point feeds ammunition through the
 * gun's CarriageLoading, and the tow handle forwards to the parent Vagon. Hover text comes from
 * the gun's spec and state, and the base name is empty while no Gun is found.
 */
using UnityEngine;
using static ObjectDB;
using static ZNetScene;

namespace Solrenia.FieldArtillery;

/// <summary>Shared hover text base for a built-in crew station.</summary>
internal abstract class ArtilleryStation : MonoBehaviour, Hoverable, Interactable
{
    protected Gun? Gun { get; private set; }

    protected virtual void Awake() => Gun = GetComponentInParent<Gun>();

    public string GetHoverName() => Gun?.Spec?.Name ?? "";

    public virtual string GetHoverText() => GetHoverName();

    public abstract bool Interact(Humanoid user, bool hold, bool alt);

    public virtual bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public float GetHoverOffset() => .2f;
}

/// <summary>The traverse grips.</summary>
internal sealed class Grips : ArtilleryStation
{
    public override string GetHoverText() =>
        Localization.instance.Localize(Gun != null && StaticTurrets.IsStatic(Gun.m_prefab)
            ? "Turret controls\n[<color=yellow><b>$KEY_Use</b></color>] Take control"
            : "Gunner controls\n[<color=yellow><b>$KEY_Use</b></color>] Aim or dismount");

    public override bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses are ignored, so only a single press hands the gun to the user.
        if (hold || Gun == null) return false;
        Gun.Take(user);
        return true;
    }
}

/// <summary>The loading point.</summary>
internal sealed class Slot : ArtilleryStation
{
    private CarriageLoading? Loading => Gun == null ? null : Gun.GetComponent<CarriageLoading>();

    /// <summary>
    /// Coal-fed guns show only the coal count. Other guns show a status in which drawing takes
    /// precedence over reloading, then Full when one more item would overflow: with Most 20 and one
    /// round per item, 20 rounds reads Full and 19 reads Ready.
    /// </summary>
    public override string GetHoverText()
    {
        FeedSpec? feed = Gun?.Spec?.Feed;
        if (feed == null) return "";
        string ammo = AmmoText.ForMount(Gun!.Spec);
        if (Gun.Spec.CoalFlame)
            return Localization.instance.Localize(
                $"Coal hatch · {Gun!.Rounds}/{feed.Most}\n" +
                $"[<color=yellow><b>$KEY_Use</b></color>] Add Coal");
        float drawing = Gun!.DrawTimeLeft;
        string status = drawing > 0 ? $"Drawing {drawing:F1}s" :
            Gun.Busy ? "Reloading" :
            Gun.Rounds + feed.RoundsPerItem > feed.Most ? "Full" : "Ready";
        return Localization.instance.Localize(
            $"Loading point · {Gun!.Rounds}/{feed.Most} · {status}\n" +
            $"[<color=yellow><b>$KEY_Use</b></color>] Load {ammo}");
    }

    /// <summary>
    /// A plain press asks to load with no chosen item, while UseItem passes the specific item
    /// offered.
    /// </summary>
    public override bool Interact(Humanoid user, bool hold, bool alt) =>
        !hold && Loading is { } loading && loading.Request(user, null);

    public override bool UseItem(Humanoid user, ItemDrop.ItemData item) =>
        item is not null && Loading is { } loading && loading.Request(user, item);
}

/// <summary>The tow handle that pulls the carriage.</summary>
internal sealed class Handle : ArtilleryStation
{
    private Vagon? wagon;

    protected override void Awake()
    {
        base.Awake();
        wagon = GetComponentInParent<Vagon>();
    }

    public override string GetHoverText() =>
        Localization.instance.Localize(
            $"Tow handle\n" +
            $"[<color=yellow><b>$KEY_Use</b></color>] Pull or let go");

    /// <summary>
    /// Without a Vagon this returns false; otherwise the press, including hold, goes to the wagon.
    /// </summary>
    public override bool Interact(Humanoid user, bool hold, bool alt) =>
        wagon != null && wagon.Interact(user, hold, alt);
}
