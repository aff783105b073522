/*
 * Adds a raised tow handle with a trigger box collider to a wagon and forwards hover text and
 * interaction from it to the Vagon found on it or an ancestor. AddHandle builds the handle, and
 * ConfigureControl parents, places and sizes its collider under the wagon root.
 */
using UnityEngine;

namespace Solrenia.FieldArtillery;

public sealed class GroundedHitch : MonoBehaviour, Hoverable, Interactable
{
    private Vagon wagon;

    private void Awake()
    {
        // The forwarding members below use this without a null check, so a Vagon must be found
        // when the component wakes.
        wagon = GetComponentInParent<Vagon>();
    }

    public string GetHoverName() => wagon.GetHoverName();

    public string GetHoverText() => wagon.GetHoverText();

    public float GetHoverOffset() => wagon.GetHoverOffset();

    public bool Interact(Humanoid user, bool hold, bool alt) =>
        !hold && PrivateArea.CheckAccess(transform.position, 0f, true, false) && wagon.Interact(user, hold, alt);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    internal static void AddHandle(Vagon wagon)
    {
        var root = wagon.transform;
        var attach = wagon.m_attachPoint.localPosition;
        // The height is fixed at 0.98 whatever the attach point's height, and the collider sits
        // 0.22 higher, at 1.2, keeping the attach point's x and z.
        attach.y = 0.98f;
        var handle = WagonModel.Child(root, "Raised tow handle", Vector3.zero);
        var grab = handle.gameObject.AddComponent<GroundedHitch>();
        handle.gameObject.AddComponent<BoxCollider>();
        ConfigureControl(grab, root, attach + Vector3.up * 0.22f, new Vector3(1f, 0.88f, 0.76f));
    }

    internal static void ConfigureControl(Component control, Transform root,
        Vector3 center, Vector3 size)
    {
        var collider = control == null ? null : control.GetComponent<BoxCollider>();
        // A control without a BoxCollider is left where it is.
        if (collider == null) return;
        control.transform.SetParent(root, false);
        control.transform.localPosition = center;
        control.transform.localRotation = Quaternion.identity;
        control.transform.localScale = Vector3.one;
        collider.center = Vector3.zero;
        collider.size = size;
        collider.isTrigger = true;
    }
}
