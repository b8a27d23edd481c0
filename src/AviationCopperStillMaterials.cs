using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    /// What the still is made of, named independently of any game object or
    /// texture: six parts, six material roles.
    internal enum StillMaterialRole
    {
        /// The Mead Ketill copper (meadcauldron: metallic 1, smoothness 0.48) on
        /// the vessel, lid and pipework. The still's UVs sample
        /// only its mottled copper region, never the hammered-grain band or the
        /// rivet row nearby.
        Copper,
        /// A copper of the same family pushed toward blackened bronze -- colour
        /// down, smoothness down so no sharp reflection survives a night of flame,
        /// colour variation kept so it stays copper and never reads as charcoal.
        /// The baked soot lies on the flame side of the model (below the stand
        /// ring); this is the colour of that side.
        Soot,
        /// The middle band of the soot gradient.
        SootMid,
        /// The faint top of the soot gradient, fading into plain copper.
        SootLight,
        /// The iron bar's forged grey (iron 64px + iron_n): the lid rim and
        /// stand in one sample.
        Iron,
        /// The game's own barrel atlas (barrellDiffuse + metal map: red-brown
        /// staves with four painted grey hoops): the condenser
        /// barrel and the timber frame under it.
        Barrel,
    }

    /// One donor material.
    ///
    /// Naming the material rather than the path is the point: the same diffuse can
    /// be reached through more than one prefab. The donor is a *copy* of a shared
    /// material; the game is never edited, so the cauldrons and
    /// the carts keep their own unchanged.
    internal sealed class StillDonor
    {
        /// <summary>
        /// Resolve takes the first donor whose Role matches, and Validate requires every role to
        /// appear at least once.
        /// </summary>
        public StillMaterialRole Role;
        /// The prefab it is borrowed from: "piece_MeadCauldron", "Iron" or "Cart".
        public string Prefab;
        /// The child transform under the prefab root ("new/default" holds the
        /// Mead Ketill's mesh), or "" for the root object.
        public string ChildPath;
        /// The material we look for on it.
        public string MaterialName;
        /// The shader the material must be using to be accepted:
        /// a name collision with a different effect can never be taken as ours.
        public string ShaderName;
        public string Why;
    }

    /// <summary>
    /// Each role is resolved at most once into an owned clone that every still instance shares. A
    /// role ends either owned or failed, and a failed role is not tried again until DebugReset.
    /// </summary>
    internal static class AviationCopperStillMaterials
    {
        /// <summary>
        /// One budget covers all roles. s_attempts is shared, so the not-found limit of 8 × 4 = 32
        /// counts frames with lookups of any role together, not per role.
        /// </summary>
        private const int MaxResolutionAttempts = 8;

        private static readonly Dictionary<StillMaterialRole, Material> s_owned = new Dictionary<StillMaterialRole, Material>();
        /// <summary>
        /// These roles have been given up on, and Resolve returns null for them without looking
        /// again.
        /// </summary>
        private static readonly HashSet<StillMaterialRole> s_failed = new HashSet<StillMaterialRole>();
        /// <summary>
        /// These roles have already been warned about, so each warning is logged once.
        /// </summary>
        private static readonly HashSet<StillMaterialRole> s_loggedFailure = new HashSet<StillMaterialRole>();
        private static int s_attempts;
        private static int s_lastAttemptFrame = -1;
        /// <summary>
        /// Set once all six roles are owned, so the success line is logged once.
        /// </summary>
        private static bool s_loggedOk;

        internal static int DebugAttempts => s_attempts;
        /// <summary>
        /// Together with DebugFailed, this is also how AviationCopperStillVisual tests for
        /// resolution.
        /// </summary>
        internal static Material DebugOwned(StillMaterialRole role) => s_owned.TryGetValue(role, out Material m) ? m : null;
        internal static bool DebugFailed(StillMaterialRole role) => s_failed.Contains(role);

        /// Tests rebind the resolution, so the suite never depends on what the game
        /// has loaded (the same seam as the cauldron module).
        internal static Func<string, GameObject> PrefabLookupOverride;
        internal static Func<bool> SceneReadyOverride;

        /// <summary>
        /// The clones are destroyed before the cache is cleared, so none outlive it. The overrides
        /// are dropped so the next resolution reads the game again.
        /// </summary>
        internal static void DebugReset()
        {
            DestroyOwned();
            s_failed.Clear();
            s_loggedFailure.Clear();
            s_attempts = 0;
            s_lastAttemptFrame = -1;
            s_loggedOk = false;
            PrefabLookupOverride = null;
            SceneReadyOverride = null;
        }

        /// <summary>
        /// Without an override, ready means a ZNetScene instance exists. Until then Resolve neither
        /// counts an attempt nor fails.
        /// </summary>
        private static bool SceneReady() => SceneReadyOverride != null
            ? SceneReadyOverride()
            : ZNetScene.instance != null;

        private static GameObject Lookup(string prefabName)
        {
            if (PrefabLookupOverride != null)
            {
                return PrefabLookupOverride(prefabName);
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                // The cauldrons and carts are pieces (ZNetScene); the iron bar is an
                // item (ObjectDB) whose model is its own prefab. One resolver, both.
                prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            }
            return prefab;
        }

        internal static string DescribeState()
        {
            string[] states = ((StillMaterialRole[])Enum.GetValues(typeof(StillMaterialRole))).Select(r =>
                r + ":" + (s_owned.ContainsKey(r) ? "owned native clone" : s_failed.Contains(r) ? "FAILED (placeholder)" : "not resolved yet")).ToArray();
            return string.Join(", ", states);
        }

        /// Swap the placeholder materials for native copies, under the bundled root
        /// and under any instance of it. Safe on a model with no renderers and while
        /// the native prefabs are still loading; idempotent once everything resolved.
        internal static int Apply(Transform root)
        {
            // This counts replaced slots, not parts, so a call after everything resolved returns
            // 0.
            int changed = 0;
            foreach (string part in AviationCopperStillCatalog.PartNames)
            {
                Transform t = AviationComponentItems.FindExact(root, part);
                if (t == null)
                {
                    continue;
                }
                MeshRenderer renderer = t.GetComponent<MeshRenderer>();
                if (renderer == null)
                {
                    continue;
                }
                StillMaterialRole[] slots = AviationCopperStillCatalog.SlotsOf(part);
                // sharedMaterials hands back a copy of the array, so edits only take effect when
                // it is assigned back below.
                Material[] mats = renderer.sharedMaterials;
                // A slot count that differs from SlotsOf would put roles on the wrong submeshes,
                // so the renderer is left as it is.
                if (mats.Length != slots.Length)
                {
                    continue;
                }
                bool changedThis = false;
                for (int i = 0; i < slots.Length; i++)
                {
                    // Null keeps whatever the slot already holds, normally the model's
                    // placeholder.
                    Material m = Resolve(slots[i]);
                    // Skipping slots that already hold the clone keeps repeat calls from
                    // reassigning the renderer.
                    if (m != null && !ReferenceEquals(mats[i], m))
                    {
                        mats[i] = m;
                        changedThis = true;
                        changed++;
                    }
                }
                if (changedThis)
                {
                    renderer.sharedMaterials = mats;
                }
            }
            return changed;
        }

        private static Material Resolve(StillMaterialRole role)
        {
            // The Unity null check also catches a clone destroyed elsewhere, and that role is then
            // resolved again.
            if (s_owned.TryGetValue(role, out Material owned) && owned != null)
            {
                return owned;
            }
            if (s_failed.Contains(role) || !SceneReady())
            {
                // Not known yet is not a failure: the native prefabs may still be
                // loading, so keep looking until the attempt budget is spent.
                return null;
            }
            // An attempt is counted only when the scene is ready and the role is neither owned nor
            // failed, and in play mode at most once per frame.
            if (!Application.isPlaying || Time.frameCount != s_lastAttemptFrame)
            {
                s_lastAttemptFrame = Time.frameCount;
                s_attempts++;
            }
            // First throws when no donor names the role; Validate checks that each role has one.
            StillDonor donor = AviationCopperStillCatalog.Donors.First(d => d.Role == role);
            try
            {
                GameObject prefab = Lookup(donor.Prefab);
                // An empty ChildPath means the prefab root. A missing prefab or child yields null
                // and counts as not found.
                Transform at = prefab != null ? (string.IsNullOrEmpty(donor.ChildPath) ? prefab.transform : prefab.transform.Find(donor.ChildPath)) : null;
                Material native = at != null ? at.GetComponent<MeshRenderer>()?.sharedMaterial : null;
                // The material name and the shader name must both match exactly, so a material
                // that merely shares the name is rejected.
                if (native == null || native.name != donor.MaterialName || native.shader == null || native.shader.name != donor.ShaderName)
                {
                    // Renderers build late on the first ZNetScene instance; give it
                    // a window before declaring the donor missing.
                    if (s_attempts >= MaxResolutionAttempts * 4)
                    {
                        // This is reached only once 32 attempts have been counted across all roles.
                        // The message also reports the material and shader actually found, if any.
                        Fail(role, "the native material '" + donor.MaterialName + "' (" + donor.ShaderName + ") of '" +
                            donor.Prefab + "' was not found" + (native != null ? " (found '" + native.name + "' / " + (native.shader != null ? native.shader.name : "no shader") + ")" : ""));
                    }
                    // Not found but within budget: nothing is recorded, so the next call looks
                    // again.
                    return null;
                }
                // A copy owned by this still: sharing the asset would recolour every
                // cauldron in the game through this piece.
                Material clone = new Material(native)
                {
                    name = "AviationStill_" + role,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                // The clone is tuned before caching, so no caller ever receives an untuned clone.
                Tune(role, clone);
                s_owned[role] = clone;
                // Donors has one entry per role, so the count reaches its length only when all six
                // are owned.
                if (!s_loggedOk && s_owned.Count == AviationCopperStillCatalog.Donors.Length)
                {
                    s_loggedOk = true;
                    Debug.Log("AVIATION_STILL: the still uses owned clones of the native Mead Ketill copper, iron bar and barrel materials; the shared game materials are untouched.");
                }
                return clone;
            }
            catch (Exception e)
            {
                // A throw fails the role at once, without waiting for the attempt budget.
                Fail(role, "resolving the material threw: " + e.Message);
                return null;
            }
        }

        /// A copy of the donor, recoloured and reweathered for THIS piece. The roles
        /// keep fixed names, so a test pins the owned colour to its source and a
        /// tuning change is a conscious act. Textures are never swapped, so
        /// these surfaces sample the accepted atlas windows and nothing else.
        internal static void Tune(StillMaterialRole role, Material m)
        {
            // The model's UVs address the donors' atlas windows directly, so the
            // texture is neither tiled nor offset.
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            // Copper matches no case, so its clone keeps the donor's colour, metallic and
            // smoothness.
            switch (role)
            {
                case StillMaterialRole.Soot:
                    SetColor(m, AviationCopperStillCatalog.SootColor);
                    SetFloat(m, "_Metallic", AviationCopperStillCatalog.SootMetallic);
                    SetFloat(m, "_Glossiness", AviationCopperStillCatalog.SootSmoothness);
                    // The Standard shader uses _GlossMapScale instead of _Glossiness when
                    // smoothness comes from a texture, so both are set to one value.
                    SetFloat(m, "_GlossMapScale", AviationCopperStillCatalog.SootSmoothness);
                    break;
                case StillMaterialRole.SootMid:
                    SetColor(m, AviationCopperStillCatalog.SootMidColor);
                    SetFloat(m, "_Metallic", AviationCopperStillCatalog.SootMidMetallic);
                    SetFloat(m, "_Glossiness", AviationCopperStillCatalog.SootMidSmoothness);
                    SetFloat(m, "_GlossMapScale", AviationCopperStillCatalog.SootMidSmoothness);
                    break;
                case StillMaterialRole.SootLight:
                    SetColor(m, AviationCopperStillCatalog.SootLightColor);
                    SetFloat(m, "_Metallic", AviationCopperStillCatalog.SootLightMetallic);
                    SetFloat(m, "_Glossiness", AviationCopperStillCatalog.SootLightSmoothness);
                    SetFloat(m, "_GlossMapScale", AviationCopperStillCatalog.SootLightSmoothness);
                    break;
                case StillMaterialRole.Iron:
                    SetColor(m, AviationCopperStillCatalog.IronColor);
                    SetFloat(m, "_Metallic", AviationCopperStillCatalog.IronMetallic);
                    SetFloat(m, "_Glossiness", AviationCopperStillCatalog.IronSmoothness);
                    SetFloat(m, "_GlossMapScale", AviationCopperStillCatalog.IronSmoothness);
                    break;
                case StillMaterialRole.Barrel:
                    // Vertex ripple and value noise off: the barrel is a fixed piece.
                    SetFloat(m, "_RippleDistance", 0f);
                    SetFloat(m, "_ValueNoise", 0f);
                    SetFloat(m, "_ValueNoiseVertex", 0f);
                    SetFloat(m, "_MoveableObject", 1f);
                    break;
            }
        }

        /// <summary>
        /// c needs at least three entries (RGB, 0 to 1), and alpha is always 1. A shader without
        /// _Color is left untouched.
        /// </summary>
        private static void SetColor(Material m, float[] c)
        {
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", new Color(c[0], c[1], c[2], 1f));
            }
        }

        /// <summary>
        /// Missing properties are skipped silently, so the Standard and Custom/Piece donors can go
        /// through the same calls.
        /// </summary>
        private static void SetFloat(Material m, string name, float v)
        {
            if (m.HasProperty(name))
            {
                m.SetFloat(name, v);
            }
        }

        private static void Fail(StillMaterialRole role, string why)
        {
            // The failure is permanent until DebugReset, since Resolve checks s_failed before
            // looking.
            s_failed.Add(role);
            if (s_loggedFailure.Add(role))
            {
                // A missing donor keeps the model's own placeholder: a visible wrong
                // colour, never an invisible surface.
                Debug.LogWarning("AVIATION_STILL: " + why + " - the " + role + " parts keep the model's placeholder material.");
            }
        }

        /// <summary>
        /// Destroy is only allowed in play mode, so edit-mode runs use DestroyImmediate. s_failed
        /// is left as it is.
        /// </summary>
        internal static void DestroyOwned()
        {
            foreach (Material m in s_owned.Values)
            {
                if (m != null)
                {
                    if (Application.isPlaying)
                    {
                        UnityEngine.Object.Destroy(m);
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(m);
                    }
                }
            }
            // Clearing lets the next Resolve build fresh clones. Renderers already assigned keep
            // the destroyed ones until Apply runs again.
            s_owned.Clear();
        }
    }

    /// Keeps the still's native materials across the prefab instance: applies them
    /// on Awake and retries while any role is still unresolved.
    internal sealed class AviationCopperStillVisual : MonoBehaviour
    {
        /// <summary>
        /// The first retry comes at 0.5 s and one follows every second, so the last runs at about
        /// 29.5 s.
        /// </summary>
        private const int MaxRetries = 30;

        private int _retries;

        private void Awake()
        {
            // Awake applies immediately, so an instance created after all roles resolved never
            // shows the placeholder.
            AviationCopperStillMaterials.Apply(transform);
        }

        private void Start()
        {
            // Failed roles count as resolved here, so an instance also stops early when a donor
            // has been given up on.
            if (AllResolved())
            {
                return;
            }
            InvokeRepeating(nameof(Retry), 0.5f, 1f);
        }

        private static bool AllResolved() => ((StillMaterialRole[])Enum.GetValues(typeof(StillMaterialRole))).All(r =>
            AviationCopperStillMaterials.DebugOwned(r) != null || AviationCopperStillMaterials.DebugFailed(r));

        private void Retry()
        {
            _retries++;
            AviationCopperStillMaterials.Apply(transform);
            // Retrying stops on full resolution or after 30 retries. Roles still unresolved then
            // keep the placeholder on this instance.
            if (AllResolved() || _retries >= MaxRetries)
            {
                CancelInvoke(nameof(Retry));
            }
        }
    }
}
