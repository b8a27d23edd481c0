/*
 * Turns a Jotunn build piece into the aircraft assembly and tracks which pieces it made. Register
 * checks the catalog, the aircraft prefab and that the name is not already taken. It then creates
 * the piece and lets ConfigurePiece rebuild the root before Jotunn receives it. ConfigurePiece
 * strips the root and sets the Piece flags. It puts exactly one ghost marker on the root, copies
 * the aircraft as a renderer-only visual lifted onto the origin, and adds a thin box slab for
 * placement. Only pieces that Jotunn accepts go into a static set, by reference. IsAssemblyPiece
 * and OwnsRequirements read that set, and the plugin-unload and debug hooks clear it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static Heightmap;

namespace ValheimAviation
{
    // Build-piece logic: which registered pieces are aircraft assemblies (identity), the
    // inert ghost visual and the placement-support collider.
    internal static class AviationAssemblyPieces
    {
        /// <summary>
        /// Has to match the literal child name that AviationAssemblyGhost.Awake looks up.
        /// </summary>
        internal const string VisualName = "AircraftVisual";

        // Slab geometry: the lowest mesh bounds plus a margin. Never isTrigger.
        internal const float SupportThicknessMeters = 0.02f;
        /// <summary>
        /// Mesh corners up to 0.35 m above the lowest corner count toward the slab's footprint;
        /// higher corners such as wings or tail are ignored.
        /// </summary>
        internal const float SupportContactBandMeters = 0.35f;
        /// <summary>
        /// Added on every side of the footprint. For example, contact corners with x from -1 to 1
        /// give a slab 2.1 m wide.
        /// </summary>
        internal const float SupportMarginMeters = 0.05f;

        // Every piece produced here - the exact reference-identity set.
        private static readonly HashSet<GameObject> s_pieces = new HashSet<GameObject>();

        /// <summary>
        /// Counts only pieces that Register stored after Jotunn accepted them, plus roots added
        /// through DebugRegisterStandIn.
        /// </summary>
        internal static int DebugRegisteredCount => s_pieces.Count;
        // The exact produced assemblies (stand-in pieces included) - for tests only.
        internal static IEnumerable<GameObject> DebugPieces => s_pieces;

        // "this piece is one of ours" - reference identity, so a different piece that
        // merely shares a name is never absorbed.
        internal static bool IsAssemblyPiece(Piece piece)
        {
            // A null piece, or a piece whose prefab was never stored, gives false.
            return piece != null && s_pieces.Contains(piece.gameObject);
        }

        // The exact Piece.Requirement[] arrays the produced pieces declare.
        internal static bool OwnsRequirements(Piece.Requirement[] requirements)
        {
            if (requirements == null)
            {
                return false;
            }

            foreach (GameObject o in s_pieces)
            {
                Piece p = o != null ? o.GetComponent<Piece>() : null;
                // The cast to object makes this an array-reference comparison, so a separate array
                // with equal contents does not match. Entries whose GameObject was destroyed are
                // skipped by Unity's null check.
                if (p != null && (object)p.m_resources == (object)requirements)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each catalog requirement becomes a RequirementConfig with its prefab and amount; the
        /// third and fourth arguments are fixed at 0 and false.
        /// </summary>
        internal static Jotunn.Configs.PieceConfig BuildPieceConfig(UnityEngine.Sprite icon)
        {
            return new Jotunn.Configs.PieceConfig{
                Name = AviationAssemblyCatalog.DisplayName,
                Description = AviationAssemblyCatalog.Description,
                PieceTable = AviationAssemblyCatalog.PieceTable,
                CraftingStation = AviationAssemblyCatalog.Station,
                Enabled = true,
                AllowedInDungeons = false,
                Icon = icon,
                Requirements = AviationAssemblyCatalog.NativeRequirements.Select(
                    r => new Jotunn.Configs.RequirementConfig(r.Prefab, r.Amount, 0, false)).ToArray()
            };
        }

        // Registers the assembly build piece in the Hammer table at the workbench.
        internal static int Register(GameObject aircraft)
        {
            // Validate returns null when the catalog is consistent, otherwise a description. Every
            // early exit below logs and returns 0, the count of pieces registered.
            string problem = AviationAssemblyCatalog.Validate();
            if (problem != null)
            {
                Debug.LogError("AVIATION_ASSEMBLY: the assembly catalog is inconsistent (" + problem + ") - no build piece registered.");
                return 0;
            }

            if (aircraft == null)
            {
                Debug.LogError("AVIATION_ASSEMBLY: no aircraft prefab - no build piece registered.");
                return 0;
            }

            string name = AviationAssemblyCatalog.PiecePrefabName;
            // Checks both managers, so a second call with the same name registers nothing and
            // returns 0.
            if (PrefabManager.Instance.GetPrefab(name) != null ||
                PieceManager.Instance.GetPiece(name) != null)
            {
                Debug.LogWarning("AVIATION_ASSEMBLY: '" + name + "' is already registered - not registering it again.");
                return 0;
            }

            Sprite icon = AviationComponentIcons.Get(AviationAssemblyCatalog.IconName, AviationComponentKind.Engine);

            // A null prefab or a null Piece on the new CustomPiece means creation failed.
            var piece = new CustomPiece(name, false, BuildPieceConfig(icon));
            if (piece.PiecePrefab == null || piece.Piece == null)
            {
                Debug.LogError("AVIATION_ASSEMBLY: Jotunn could not create the piece '" + name + "'.");
                return 0;
            }

            string visualReport;
            // Runs before AddPiece, so Jotunn registers the prefab already in its final shape.
            ConfigurePiece(piece.PiecePrefab, aircraft, out visualReport);
            if (!PieceManager.Instance.AddPiece(piece))
            {
                Debug.LogWarning("AVIATION_ASSEMBLY: Jotunn refused the piece '" + name + "'.");
                return 0;
            }

            // Stored only after AddPiece succeeds, so a refused piece never counts as an assembly.
            s_pieces.Add(piece.PiecePrefab);
            Debug.Log("AVIATION_ASSEMBLY: registered build piece '" + name + "' ('" + AviationAssemblyCatalog.DisplayName +
                      "') in the Hammer table, category Misc, station piece_workbench (in range, any level); inert ghost: " + visualReport + ".");
            return 1;
        }

        // Removes every root component except Transform, Piece and the ghost marker.
        internal static int StripRootPrimitive(GameObject root)
        {
            // Removes in a single pass over the root only; children are untouched. A failed
            // removal is logged and left out of the count.
            int removed = 0;
            foreach (Component component in root.GetComponents<Component>())
            {
                // Transform cannot be removed, Piece is configured next, and the ghost marker is
                // replaced right after anyway.
                if (component == null || component is Transform || component is Piece || component is AviationAssemblyGhost)
                {
                    continue;
                }

                try
                {
                    UnityEngine.Object.DestroyImmediate(component);
                    removed++;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("AVIATION_ASSEMBLY: could not remove " + component.GetType().Name + " from the piece root: " + e.Message);
                }
            }

            return removed;
        }

        internal static void ConfigurePiece(GameObject root, GameObject aircraft, out string visualReport)
        {
            int stripped = StripRootPrimitive(root);
            // Reuses the Piece that survived stripping, or adds one if none is left.
            Piece piece = root.GetComponent<Piece>() ?? root.AddComponent<Piece>();
            piece.m_enabled = true;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = (Piece.UsageTagFlags)2048;
            piece.m_noInWater = true;
            piece.m_canBeRemoved = false;
            piece.m_canRotate = true;
            piece.m_allowedInDungeons = false;
            piece.m_primaryTarget = false;
            piece.m_randomTarget = false;

            // Destroys every marker on the root and its children, including inactive ones, and
            // then adds one on the root, so repeated calls leave exactly one.
            foreach (AviationAssemblyGhost ghost in root.GetComponentsInChildren<AviationAssemblyGhost>(true))
            {
                UnityEngine.Object.DestroyImmediate(ghost);
            }
            root.AddComponent<AviationAssemblyGhost>().Variant = AviationCraftPolicy.DefaultPropellerVariant;

            visualReport = BuildGhostVisual(root.transform, aircraft) +
                (stripped > 0 ? "; " + stripped + " root primitive component(s) removed" : "");

            // The slab is built only when the copied visual exists. The pass/fail flag is not
            // used; its description only goes into the log report.
            Transform visual = root.transform.Find(VisualName);
            if (visual != null)
            {
                AddPlacementSupport(root, visual);
                bool ok;
                visualReport = visualReport + "; " + DescribePlacementSupport(root, out ok);
            }
        }

        // Replaces the piece's visual with a renderer-only copy of the aircraft, lifted so
        // its lowest point sits on the piece origin.
        internal static string BuildGhostVisual(Transform pieceRoot, GameObject aircraft)
        {
            // A list copy is taken first, so destroying children does not change the collection
            // being looped over. Every child named VisualName is removed, so calling again
            // replaces the visual.
            foreach (Transform child in pieceRoot.Cast<Transform>().ToList())
            {
                if (child.name == VisualName)
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            // An inactive holder keeps the copy's components from waking up.
            var holder = new GameObject("AviationGhostHolder");
            // Instantiating under an inactive parent leaves the copy inactive in the hierarchy, so
            // its behaviours get no Awake or OnEnable before they are stripped.
            holder.SetActive(false);
            try
            {
                GameObject visual = UnityEngine.Object.Instantiate(aircraft, holder.transform, false);
                visual.name = VisualName;
                int stripped = StripToRenderersOnly(visual);
                // The copy is moved out of the holder before the holder is destroyed; passing
                // false keeps the local transform, which is then reset.
                visual.transform.SetParent(pieceRoot, false);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                float lowest = LowestY(pieceRoot, visual.transform);
                // Example: a lowest corner at y = -0.8 gives a lift of 0.8, which puts that corner
                // on the piece origin. With no meshes the result is infinity, and the lift is 0.
                float lift = float.IsInfinity(lowest) ? 0f : -lowest;
                visual.transform.localPosition = new Vector3(0f, lift, 0f);
                int renderers = visual.GetComponentsInChildren<MeshRenderer>(true).Length;
                return renderers + " renderers, " + stripped + " non-visual component(s) stripped, lifted " + lift.ToString("F2") + " m";
            }
            finally
            {
                // Runs on success and on failure. If an exception came before reparenting, the
                // half-built copy is destroyed with the holder.
                UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        // Exactly one box collider on the root, spanning the contact band of the visual.
        internal static BoxCollider AddPlacementSupport(GameObject root, Transform visual)
        {
            // Only colliders on the root itself are removed. Layer 0 is the Default layer, which
            // DescribePlacementSupport accepts as solid.
            foreach (Collider existing in root.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(existing);
            }
            root.layer = 0;

            float lowest = float.PositiveInfinity;
            var corners = new List<Vector3>();
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
            foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds bounds = filter.sharedMesh.bounds;
                // Maps each mesh's local bounds into root space, so the footprint is measured in
                // the same frame the collider uses.
                Matrix4x4 toLocal = toRoot * filter.transform.localToWorldMatrix;
                // The eight corners of the bounds box, from every sign combination of the extents.
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int y = -1; y <= 1; y += 2)
                    {
                        for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 corner = toLocal.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z)));
                            corners.Add(corner);
                            lowest = Mathf.Min(lowest, corner.y);
                        }
                    }
                }
            }

            // Starting at 0 instead of infinity keeps the root origin inside the footprint, which
            // DescribePlacementSupport checks. Example: contact corners at x from 0.5 to 2 still
            // give minX 0.
            float minX = 0f;
            float maxX = 0f;
            float minZ = 0f;
            float maxZ = 0f;
            // With no meshes the footprint stays at the origin, and the margins alone make a 0.1
            // by 0.1 m slab.
            if (!float.IsInfinity(lowest))
            {
                foreach (Vector3 corner in corners)
                {
                    if (corner.y <= lowest + SupportContactBandMeters)
                    {
                        minX = Mathf.Min(minX, corner.x);
                        maxX = Mathf.Max(maxX, corner.x);
                        minZ = Mathf.Min(minZ, corner.z);
                        maxZ = Mathf.Max(maxZ, corner.z);
                    }
                }
            }

            minX -= SupportMarginMeters;
            maxX += SupportMarginMeters;
            minZ -= SupportMarginMeters;
            maxZ += SupportMarginMeters;

            BoxCollider support = root.AddComponent<BoxCollider>();
            support.isTrigger = false;
            support.enabled = true;
            // Example: contact corners with x from -1 to 1 and z from -2 to 3 give a size of 2.1 x
            // 0.02 x 5.1 and a centre of (0, 0.01, 0.5).
            support.size = new Vector3(maxX - minX, SupportThicknessMeters, maxZ - minZ);
            // A centre y of half of SupportThicknessMeters puts the slab's bottom at y=0.
            // DescribePlacementSupport requires |bottom| < 0.005.
            support.center = new Vector3((minX + maxX) * 0.5f, SupportThicknessMeters * 0.5f, (minZ + maxZ) * 0.5f);
            return support;
        }

        internal static string DescribePlacementSupport(GameObject root, out bool ok)
        {
            // Counts colliders on the root and on all children, inactive included, so any collider
            // left on the visual makes the check fail.
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            BoxCollider slab = colliders.Length == 1 ? colliders[0] as BoxCollider : null;
            // A renderer, mesh filter or ZNetView counts only on the root itself; a Rigidbody
            // counts anywhere in the hierarchy.
            bool rootClean = root.GetComponent<MeshRenderer>() == null &&
                             root.GetComponent<MeshFilter>() == null &&
                             root.GetComponentsInChildren<Rigidbody>(true).Length == 0 &&
                             root.GetComponent<ZNetView>() == null;
            if (slab == null || slab.gameObject != root)
            {
                ok = false;
                return colliders.Length + " collider(s): NOT the single root placement-support slab (the native ghost cannot follow the cursor or rotate without one)";
            }

            // With the slab from AddPlacementSupport this is 0.01 - 0.01 = 0.
            float bottom = slab.center.y - slab.size.y * 0.5f;
            bool containsOrigin = Mathf.Abs(slab.center.x) <= slab.size.x * 0.5f &&
                                  Mathf.Abs(slab.center.z) <= slab.size.z * 0.5f;
            // The root's layer must be one of these named layers; root.layer is used as a bit
            // index into the mask.
            int solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            // The thickness may not exceed 0.05.
            ok = slab.enabled && !slab.isTrigger && slab.size.y <= 0.05f && Mathf.Abs(bottom) < 0.005f &&
                 containsOrigin && rootClean && ((1 << root.layer) & solidMask) != 0;

            return "placement support slab " + slab.size.x.ToString("F2") + " x " + slab.size.y.ToString("F2") + " x " +
                   slab.size.z.ToString("F2") + " m, bottom at y=" + bottom.ToString("F3") +
                   ", enabled " + slab.enabled + ", trigger " + slab.isTrigger +
                   ", layer " + LayerMask.LayerToName(root.layer) +
                   ", contains origin " + containsOrigin +
                   ", root clean (no renderer / rigidbody / ZNetView) " + rootClean;
        }

        // Keeps only transforms, mesh filters and mesh renderers: first joints and behaviours,
        // then everything but rigidbodies, then the rigidbodies.
        internal static int StripToRenderersOnly(GameObject root)
        {
            // The three component types every pass keeps.
            bool Keep(Component component)
            {
                return component is Transform || component is MeshFilter || component is MeshRenderer;
            }

            int removed = 0;
            // Pass 0 removes joints and behaviours, pass 1 everything else except rigidbodies, and
            // pass 2 whatever is left, rigidbodies included. Unity refuses to destroy a Rigidbody
            // while a Joint still depends on it. Each pass asks for the components again, so
            // anything already destroyed is not visited twice.
            foreach (int pass in new[] { 0, 1, 2 })
            {
                foreach (Component component in root.GetComponentsInChildren<Component>(true))
                {
                    if (component == null || Keep(component))
                    {
                        continue;
                    }
                    if (pass == 0 && !(component is Joint) && !(component is MonoBehaviour))
                    {
                        continue;
                    }
                    if (pass == 1 && (component is Rigidbody || component is Joint || component is MonoBehaviour))
                    {
                        continue;
                    }

                    // A failed destroy is logged and not counted. The component is offered again
                    // in the next pass, since pass 2 has no type filter.
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                        removed++;
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("AVIATION_ASSEMBLY: could not strip " + component.GetType().Name + " from the ghost: " + e.Message);
                    }
                }
            }

            return removed;
        }

        // The lowest mesh-bounds corner of the visual in piece-root space; infinity without meshes.
        internal static float LowestY(Transform pieceRoot, Transform visual)
        {
            // Uses the same corner transform as AddPlacementSupport, so the lift and the slab
            // agree on where the lowest point is.
            float lowest = float.PositiveInfinity;
            Matrix4x4 toRoot = pieceRoot.worldToLocalMatrix;
            foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds bounds = filter.sharedMesh.bounds;
                Matrix4x4 toLocal = toRoot * filter.transform.localToWorldMatrix;
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int y = -1; y <= 1; y += 2)
                    {
                        for (int z = -1; z <= 1; z += 2)
                        {
                            lowest = Mathf.Min(lowest,
                                toLocal.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z))).y);
                        }
                    }
                }
            }

            return lowest;
        }

        /// <summary>
        /// Clears the identity set only, so afterwards IsAssemblyPiece and OwnsRequirements return
        /// false for every piece.
        /// </summary>
        internal static void DestroyAllForPluginUnload()
        {
            s_pieces.Clear();
        }

        internal static void DebugRegisterStandIn(GameObject root)
        {
            // Adds the root directly, without the checks or Jotunn registration that Register
            // does.
            s_pieces.Add(root);
        }

        internal static void DebugReset()
        {
            s_pieces.Clear();
        }
    }
}
