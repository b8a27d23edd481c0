/*
 * Builds the player-facing side of a placed Copper Still. Attach first removes any production
 * component and interaction children already on the root, so repeated calls leave one of each. It
 * then adds the production component and places two small trigger spheres at the lid and outlet
 * markers, each wired to that component. The lid point loads a bucket only while the still is
 * idle, and the outlet point asks the still to collect. Hover text combines the still's status
 * with a Use-key hint when the action is possible.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimAviation;

/// <summary>
/// Player interaction points mounted on the placed Copper Still as separate trigger children.
/// The lid point accepts the bucket (owned by the still); the outlet point collects the finished
/// Moonshine Jerrycan.
/// </summary>
internal static class AviationStillInteraction
{
    internal const string LidPointName = "Interact_Lid";
    internal const string OutletPointName = "Interact_Outlet";
    /// <summary>
    /// The radii are collider radii in the child's local units.
    /// </summary>
    internal const float LidPointRadius = 0.2f;
    internal const float OutletPointRadius = 0.14f;
    /// <summary>
    /// The outlet sphere sits this far above its marker.
    /// </summary>
    internal const float OutletPointLift = 0.14f;

    // The configurable Use key, read once per hover tooltip; falls back to E when no binding is
    // available.
    internal static string UseKeyLabel()
    {
        string key = "E";
        // Any failure while reading the binding is swallowed, and the default key stays.
        try { string? bound = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Use") : null; if (!string.IsNullOrEmpty(bound)) key = bound!; }
        catch (Exception) { }
        return "[<color=yellow><b>" + key + "</b></color>]";
    }

    /// <summary>Creates the production component and the two interaction children on the placed root.</summary>
    internal static void Attach(GameObject root)
    {
        // DestroyImmediate removes the objects within this call, so the Find below cannot see an
        // old child that is still waiting for deferred destruction.
        foreach (var old in root.GetComponentsInChildren<AviationCopperStillProduction>(true)) UnityEngine.Object.DestroyImmediate(old);
        foreach (var name in new[] { LidPointName, OutletPointName })
        {
            var child = root.transform.Find(name);
            if (child != null) UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        // The production component is created first so both points can be given the same
        // reference.
        var production = root.AddComponent<AviationCopperStillProduction>();
        var lid = AviationComponentItems.FindExact(root.transform, AviationCopperStillCatalog.MarkerLidInput);
        var outlet = AviationComponentItems.FindExact(root.transform, AviationCopperStillCatalog.MarkerOutletCollect);
        // A missing marker means that point is simply not created, so that action has no trigger
        // on this still.
        if (lid != null) NewPoint(root.transform, LidPointName, lid.localPosition, LidPointRadius).AddComponent<AviationStillLidPoint>().Production = production;
        if (outlet != null) NewPoint(root.transform, OutletPointName, outlet.localPosition + Vector3.up * OutletPointLift, OutletPointRadius).AddComponent<AviationStillOutletPoint>().Production = production;
    }

    private static GameObject NewPoint(Transform parent, string name, Vector3 localPosition, float radius)
    {
        var go = new GameObject(name);
        // Passing false keeps the given local position relative to the root.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        var col = go.AddComponent<SphereCollider>();
        // A trigger collider does not physically block players.
        col.isTrigger = true;
        col.radius = radius;
        return go;
    }
}

internal sealed class AviationStillLidPoint : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Assigned by Attach. A point without it shows no text and refuses interaction.
    /// </summary>
    [SerializeField] internal AviationCopperStillProduction? Production;

    public string GetHoverName() => "Copper Still";
    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        if (Production == null || !Production.IsLive) return string.Empty;
        // The use hint appears only when the still can accept a bucket.
        bool loadable = Production.Machine.Phase == StillPhase.Idle;
        return "Copper Still (lid)\n" + Production.HoverStatus() + (loadable ? "\n" + AviationStillInteraction.UseKeyLabel() + " Add a Fermented Moonshine Mash" : string.Empty);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses are ignored.
        if (hold || Production == null || !Production.IsLive) return false;
        if (user is not Player player) return false;
        // When busy or ready, the status is shown and the press counts as handled, without calling
        // TryLoad.
        if (Production.Machine.Phase != StillPhase.Idle) { player.Message(MessageHud.MessageType.Center, Production.HoverStatus(), 0, null); return true; }
        // Without an item in hand the still looks for a fermented bucket in the inventory.
        return Production.TryLoad(player, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData? item)
    {
        if (Production == null || !Production.IsLive || item == null) return false;
        if (user is not Player player) return false;
        // The offered item goes to TryLoad unchecked, which classifies it and reports wrong items.
        return Production.TryLoad(player, item);
    }
}

internal sealed class AviationStillOutletPoint : MonoBehaviour, Hoverable, Interactable
{
    [SerializeField] internal AviationCopperStillProduction? Production;

    public string GetHoverName() => "Copper Still";
    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        if (Production == null || !Production.IsLive) return string.Empty;
        // The collect hint appears only when a finished can is waiting.
        bool ready = Production.Machine.Phase == StillPhase.Ready;
        return "Copper Still (outlet)\n" + Production.HoverStatus() + (ready ? "\n" + AviationStillInteraction.UseKeyLabel() + " Collect the Moonshine Jerrycan" : string.Empty);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || Production == null || !Production.IsLive) return false;
        if (user is not Player player) return false;
        return Production.TryCollect(player);
    }

    /// <summary>
    /// The outlet takes no items, so using one on it always returns false.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData? item) => false;
}
