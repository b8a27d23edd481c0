/*
 * Replaces the placeholder materials on a marked preview aircraft, or on explicitly mapped parts
 * of any model, with tuned clones of materials taken from game prefabs. ResolveDonors looks up
 * each donor prefab through ZNetScene and ObjectDB, clones and tunes the named material, and
 * stores it in a per-role slot, retrying across later calls while the scene is still loading.
 * ApplyPart then recognises each mapped renderer's slots by their material names and swaps in
 * whatever clones exist, leaving the rest as they are. The static per-role arrays, the attempt
 * counter and the once-only log keys are shared by every aircraft and persist until
 * DestroyAllForPluginUnload clears them. The two Create*Clone methods return null until the role
 * they copy has been resolved by an earlier apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation;

// Maps prefab roles to native clone slots with settle / retry / fallback
// behaviour. An unmappable or not-yet-loaded donor leaves the placeholder
// renderer untouched.
internal static class AviationNativeMaterialPreview
{
    /// <summary>
    /// Cap on resolution passes that actually ran, counted once per pass for all donors together,
    /// not per role; a donor prefab still missing on the eighth pass is marked failed.
    /// </summary>
    private const int MaxResolutionAttempts = 8;
    /// <summary>
    /// One slot per PreviewRole, indexed by (int)role, so the indexing relies on the enum values
    /// running from zero without gaps. A single clone per role is shared by every renderer and
    /// aircraft that uses that role.
    /// </summary>
    private static readonly Material[] s_owned = new Material[Enum.GetValues(typeof(PreviewRole)).Length];
    /// <summary>
    /// True once a role has given up; a role counts as pending while its owned slot is null and
    /// this flag is false.
    /// </summary>
    private static readonly bool[] s_failed = new bool[Enum.GetValues(typeof(PreviewRole)).Length];
    private static int s_attempts;
    /// <summary>
    /// Set after the casing clone has received its albedo, so the texture copy in ApplyPart runs
    /// once per clone rather than once per part.
    /// </summary>
    private static bool s_casingTexturesAttached;
    private static bool s_summaryLogged;
    /// <summary>
    /// Keys already logged by LogOnce; per-path keys mean each part's warning appears once until
    /// unload clears the set.
    /// </summary>
    private static readonly HashSet<string> s_onceKeys = new HashSet<string>();

    /// <summary>
    /// Test seams; when set they replace the ZNetScene and ObjectDB lookups completely.
    /// </summary>
    internal static Func<string, GameObject> PrefabLookupOverride;
    internal static Func<bool> SceneReadyOverride;

    internal static int DebugMaterialsCreated { get; private set; }
    internal static int DebugApplyCalls { get; private set; }
    internal static int DebugRenderersAssigned { get; private set; }
    internal static int DebugResolutionAttempts => s_attempts;

    internal static Material DebugOwned(PreviewRole role) => s_owned[(int)role];
    internal static bool DebugFailed(PreviewRole role) => s_failed[(int)role];

    /// <summary>
    /// HashSet.Add returns false for a key seen before, so a repeated key prints nothing even when
    /// the message text differs.
    /// </summary>
    private static void LogOnce(string key, string message, bool warning = false)
    {
        if (!s_onceKeys.Add(key))
            return;
        if (warning)
            Debug.LogWarning(message);
        else
            Debug.Log(message);
    }

    private static bool SceneReady()
    {
        if (SceneReadyOverride != null)
            return SceneReadyOverride();
        return ZNetScene.instance != null;
    }

    /// <summary>
    /// Scene prefabs are tried first and ObjectDB item prefabs second; null when neither has the
    /// name.
    /// </summary>
    private static GameObject Lookup(string prefabName)
    {
        if (PrefabLookupOverride != null)
            return PrefabLookupOverride(prefabName);
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null && ObjectDB.instance != null)
            prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        return prefab;
    }

    /// <summary>
    /// Transform.Find resolves the marker name against direct children only, so the marker must sit
    /// at the aircraft's top level and the config switch must be on.
    /// </summary>
    internal static bool IsPreviewAircraft(GameObject aircraft) =>
        aircraft != null && AviationConfig.NativeMaterialPreview &&
        aircraft.transform.Find("MaterialPreviewMarker") != null;

    // Applies every still-available role to the mapped renderers. Returns the
    // number of renderers newly assigned native clones; a role whose donor never
    // resolves keeps its placeholder material untouched.
    internal static int TryApply(GameObject aircraft)
    {
        // Rejected objects return before the counter, so DebugApplyCalls counts only calls on
        // preview aircraft.
        if (!IsPreviewAircraft(aircraft))
            return 0;
        DebugApplyCalls++;
        try
        {
            // Resolving first lets clones created in this pass be assigned in this same call.
            ResolveDonors();
            var assigned = 0;
            var skipped = 0;
            foreach (var part in AviationMaterialPreviewMap.Parts)
            {
                var result = ApplyPart(aircraft.transform, part);
                if (result < 0) skipped++;
                else if (result > 0) assigned++;
            }
            // Printed once, on the first call in which every role is native or failed; the counts
            // describe this call only, so renderers already swapped by an earlier call show as
            // neither assigned nor missing.
            if (!s_summaryLogged && !AnyRolePending())
            {
                s_summaryLogged = true;
                var states = new List<string>();
                foreach (PreviewRole role in Enum.GetValues(typeof(PreviewRole)))
                    states.Add(role + "=" + (s_owned[(int)role] != null
                        ? "native"
                        : s_failed[(int)role] ? "placeholder(donor missing)" : "placeholder(pending)"));
                var message =
                    $"AVIATION_MATERIAL_PREVIEW: donors settled; first complete apply - {assigned} of {AviationMaterialPreviewMap.Parts.Length} mapped renderers use native clones ({string.Join(", ", states)}); {skipped} mapped renderers missing.";
                Debug.Log(message);
            }
            return assigned;
        }
        catch (Exception e)
        {
            // Renderers swapped before the exception keep their clones even though zero is
            // returned.
            LogOnce("apply-threw", "AVIATION_MATERIAL_PREVIEW: applying the preview threw (the aircraft keeps its placeholder materials): " + e.Message, warning: true);
            return 0;
        }
    }

    // Returns -1 when the mapped renderer is missing or does not match its roles,
    // 0 when nothing changed and 1 when native clones were assigned.
    private static int ApplyPart(Transform root, PreviewPartSpec part)
    {
        // A null renderer also covers an ambiguous first path segment, see FindRenderer.
        var renderer = FindRenderer(root, part.Path);
        if (renderer == null)
        {
            LogOnce("part-" + part.Path, "AVIATION_MATERIAL_PREVIEW: mapped renderer '" + part.Path + "' not found on the aircraft - skipped.", warning: true);
            return -1;
        }
        // Clones are named with the same "AviationPreview_" prefix that TryRoleFromName accepts,
        // so a part already swapped is recognised again on later calls and yields 0 instead of a
        // mismatch.
        var current = renderer.sharedMaterials;
        if (current.Length != part.Slots.Length)
        {
            LogOnce("slots-" + part.Path, "AVIATION_MATERIAL_PREVIEW: '" + part.Path + "' has " + current.Length + " material slots, expected " + part.Slots.Length + " - skipped.", warning: true);
            return -1;
        }
        // Every slot must parse to a role; one null or unrecognised name rejects the whole part.
        var roles = new PreviewRole[current.Length];
        var recognised = true;
        for (var i = 0; i < current.Length; i++)
        {
            if (current[i] == null || !TryRoleFromName(current[i].name, out roles[i]))
            {
                recognised = false;
                break;
            }
        }
        // Roles are compared as a multiset, so slot order may differ from the map: actual [Iron,
        // Timber] matches expected [Timber, Iron], while [Iron, Iron] does not.
        if (!recognised || !SameRoles(roles, part.Slots))
        {
            LogOnce("roles-" + part.Path, "AVIATION_MATERIAL_PREVIEW: '" + part.Path + "' carries materials [" +
                string.Join(", ", current.Select(m => m != null ? m.name : "null")) +
                "] that do not match its mapped roles - skipped.", warning: true);
            return -1;
        }
        var next = new Material[current.Length];
        var changed = false;
        var casing = (int)PreviewRole.CasingWeathered;
        for (var i = 0; i < current.Length; i++)
        {
            // The first part holding a casing slot after the clone exists supplies the albedo from
            // its own placeholder, current[i]; later parts reuse the same clone.
            if (roles[i] == PreviewRole.CasingWeathered && s_owned[casing] != null && !s_casingTexturesAttached)
            {
                if (AttachCasingTextures(s_owned[casing], current[i]))
                {
                    s_casingTexturesAttached = true;
                }
                else
                {
                    // Destroy is only valid while playing, so edit-mode and test runs use
                    // DestroyImmediate. Marking the role failed stops it from counting as pending
                    // and leaves owned null just below, so this slot keeps its placeholder.
                    if (Application.isPlaying)
                        UnityEngine.Object.Destroy(s_owned[casing]);
                    else
                        UnityEngine.Object.DestroyImmediate(s_owned[casing]);
                    s_owned[casing] = null;
                    s_failed[casing] = true;
                    LogOnce("casing-textures", "AVIATION_MATERIAL_PREVIEW: the casing's light-steel albedo is missing from the preview prefab's placeholder - the casing keeps the placeholder material.", warning: true);
                }
            }
            // Roles with no clone, whether pending or failed, keep the material already in the
            // slot.
            var owned = s_owned[(int)roles[i]];
            if (owned != null)
            {
                next[i] = owned;
                // Reference comparison: a slot already holding this clone does not count as a
                // change.
                if (current[i] != owned)
                    changed = true;
            }
            else
            {
                next[i] = current[i];
            }
        }
        // Skipping the write leaves an already converted renderer untouched and keeps it out of
        // DebugRenderersAssigned.
        if (!changed)
            return 0;
        // Only this renderer's slot array changes; the clones it now references are the same
        // objects every other converted renderer uses.
        renderer.sharedMaterials = next;
        DebugRenderersAssigned++;
        return 1;
    }

    // Applies explicit mapped parts on an arbitrary model.
    internal static int ApplyToParts(Transform root, IEnumerable<PreviewPartSpec> parts)
    {
        // Unlike TryApply, this skips the marker and config check and counts only parts changed in
        // this call; if an exception occurs, the count reached so far is returned.
        var applied = 0;
        try
        {
            ResolveDonors();
            foreach (var part in parts)
                if (ApplyPart(root, part) > 0)
                    applied++;
        }
        catch (Exception e)
        {
            LogOnce("apply-parts-threw", "AVIATION_MATERIAL_PREVIEW: applying to a component model threw (it keeps its placeholder materials): " + e.Message, warning: true);
        }
        return applied;
    }

    // Builds an independent tip-style clone, re-tinting relative to the
    // PropellerTipRed multiplier, for the propeller recolor consumer.
    internal static Material CreateTipStyleClone(string name, float r, float g, float b)
    {
        // Null until the tip role has been resolved, which only happens inside an apply call.
        var source = s_owned[(int)PreviewRole.PropellerTipRed];
        if (source == null)
            return null;
        // The Material copy constructor carries over the source's shader and properties, including
        // the tint Tune already applied.
        var material = new Material(source) { name = name };
        if (material.HasProperty("_Color"))
        {
            // Dividing by the multiplier undoes Tune and multiplying applies the requested
            // factors: a tuned red of 0.8 (donor 0.4 times 2.00) with r = 1.5 gives 0.8 / 2.00 *
            // 1.5 = 0.6.
            var tint = source.GetColor("_Color");
            material.SetColor("_Color", new Color(
                tint.r / PropellerTipRedMultiplier.r * r,
                tint.g / PropellerTipRedMultiplier.g * g,
                tint.b / PropellerTipRedMultiplier.b * b,
                tint.a));
        }
        return material;
    }

    // Independent clone of the fabric role.
    internal static Material CreateCanvasDerivedClone(string name)
    {
        // The copy keeps the canvas tint and glossiness Tune gave the fabric clone.
        var source = s_owned[(int)PreviewRole.Fabric];
        return source == null ? null : new Material(source) { name = name };
    }

    /// <summary>
    /// Strips either prefix, then any text after the first space, so "Preview_Iron (Instance)"
    /// yields "Iron"; the comparison is case-sensitive.
    /// </summary>
    private static bool TryRoleFromName(string materialName, out PreviewRole role)
    {
        role = default;
        if (string.IsNullOrEmpty(materialName))
            return false;
        string tail;
        if (materialName.StartsWith("AviationPreview_", StringComparison.Ordinal))
            tail = materialName.Substring("AviationPreview_".Length);
        else if (materialName.StartsWith("Preview_", StringComparison.Ordinal))
            tail = materialName.Substring("Preview_".Length);
        else
            return false;
        var space = tail.IndexOf(' ');
        if (space >= 0)
            tail = tail.Substring(0, space);
        return Enum.TryParse(tail, out role);
    }

    /// <summary>
    /// Each expected role adds one to its count and each actual role removes one, so any count
    /// dropping below zero means a role appears more often than mapped.
    /// </summary>
    private static bool SameRoles(PreviewRole[] actual, PreviewRole[] expected)
    {
        if (actual.Length != expected.Length)
            return false;
        var counts = new int[Enum.GetValues(typeof(PreviewRole)).Length];
        foreach (var role in expected)
            counts[(int)role]++;
        foreach (var role in actual)
            if (--counts[(int)role] < 0)
                return false;
        return true;
    }

    /// <summary>
    /// Scans every enum role, not only those with donors, so the summary waits until each one is
    /// native or failed.
    /// </summary>
    private static bool AnyRolePending()
    {
        foreach (PreviewRole role in Enum.GetValues(typeof(PreviewRole)))
            if (s_owned[(int)role] == null && !s_failed[(int)role])
                return true;
        return false;
    }

    /// <summary>
    /// The first path segment is searched at any depth, inactive objects included, and must match
    /// exactly one descendant; two matches return null. The rest of the path is resolved below that
    /// match, and only a MeshRenderer counts.
    /// </summary>
    private static Renderer FindRenderer(Transform root, string path)
    {
        var slash = path.IndexOf('/');
        var firstName = slash < 0 ? path : path.Substring(0, slash);
        Transform firstLevel = null;
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (transform == root || transform.name != firstName)
                continue;
            if (firstLevel != null)
                return null;
            firstLevel = transform;
        }
        if (firstLevel == null)
            return null;
        var target = slash < 0 ? firstLevel : firstLevel.Find(path.Substring(slash + 1));
        return target != null ? target.GetComponent<MeshRenderer>() : null;
    }

    private static void ResolveDonors()
    {
        // Once nothing is pending, the method returns before touching the scene or the attempt
        // counter.
        var anyPending = false;
        foreach (var donor in AviationMaterialPreviewMap.Donors)
            if (s_owned[(int)donor.Role] == null && !s_failed[(int)donor.Role])
                anyPending = true;
        if (!anyPending)
            return;

        // Settle: no attempt against a half-loaded ZNetScene; give up only after the
        // global retry cap.
        if (!SceneReady())
            return;
        // One increment per pass, shared by all donors still pending in it.
        s_attempts++;
        foreach (var donor in AviationMaterialPreviewMap.Donors)
        {
            var index = (int)donor.Role;
            if (s_owned[index] != null || s_failed[index])
                continue;
            var prefab = Lookup(donor.Prefab);
            // A missing prefab may still be loading, so it is retried until the global cap is
            // reached.
            if (prefab == null)
            {
                if (s_attempts >= MaxResolutionAttempts)
                {
                    s_failed[index] = true;
                    LogOnce("donor-" + donor.Role,
                        $"AVIATION_MATERIAL_PREVIEW: donor prefab '{donor.Prefab}' for {donor.Role} not found after {s_attempts} attempts - this role keeps the placeholder.", warning: true);
                }
                continue;
            }
            var found = FindDonorMaterial(prefab, donor, out var why);
            // A prefab that loaded but lacks the expected child, renderer, material or shader
            // fails at once, without retries.
            if (found == null)
            {
                s_failed[index] = true;
                LogOnce("donor-" + donor.Role,
                    $"AVIATION_MATERIAL_PREVIEW: donor for {donor.Role} unusable ({why}) - this role keeps the placeholder.", warning: true);
                continue;
            }
            // Read only when a clone is built: 0 is normal, 1 keeps the timber ripple, and 2
            // builds the rigid Standard timber. Changing it later has no effect until unload
            // clears the clones.
            var diagnostic = AviationConfig.PreviewWheelDiagnostic;
            var material = diagnostic == 2 && donor.Role == PreviewRole.Timber
                // Developer grey mode: timber textures on a rigid Standard shader
                // (no Custom/Piece vertex stage), for live A/B.
                ? MakeRigidDiagnosticTimber(found)
                : new Material(found) { name = "AviationPreview_" + donor.Role };
            // Tune also runs on the rigid diagnostic material, where its HasProperty guards skip
            // the fields the Standard shader lacks.
            Tune(donor.Role, material, diagnostic);
            if (diagnostic != 0 && donor.Role == PreviewRole.Timber)
                LogOnce("diagnostic", "AVIATION_MATERIAL_PREVIEW: DEVELOPER DIAGNOSTIC Preview.WheelDiagnostic=" + diagnostic +
                    (diagnostic == 1
                        ? " (native timber WITH the donor's vertex ripple, the pre-fix behaviour)."
                        : " (timber textures on the rigid Standard shader, no Custom/Piece vertex stage)."), warning: true);
            s_owned[index] = material;
            DebugMaterialsCreated++;
            Debug.Log($"AVIATION_MATERIAL_PREVIEW: {donor.Role} <- {donor.Prefab}/{(string.IsNullOrEmpty(donor.ChildPath) ? "(root)" : donor.ChildPath)} material '{found.name}' ({found.shader.name}); owned clone '{material.name}', shared game material untouched.");
        }
    }

    private static Material FindDonorMaterial(GameObject prefab, PreviewDonorSpec spec, out string why)
    {
        why = null;
        // An empty ChildPath uses the prefab root itself.
        var donorTransform = string.IsNullOrEmpty(spec.ChildPath) ? prefab.transform : prefab.transform.Find(spec.ChildPath);
        if (donorTransform == null)
        {
            why = "child path '" + spec.ChildPath + "' missing";
            return null;
        }
        var renderer = donorTransform.GetComponent<Renderer>();
        if (renderer == null)
        {
            why = "no Renderer on '" + spec.ChildPath + "'";
            return null;
        }
        // The first material with the exact name decides the result; a shader mismatch on it fails
        // even if a later slot carries the same name.
        foreach (var material in renderer.sharedMaterials)
        {
            if (material == null || material.name != spec.MaterialName)
                continue;
            if (material.shader == null || material.shader.name != spec.ShaderName)
            {
                why = "material '" + material.name + "' uses shader '" + (material.shader != null ? material.shader.name : "none") + "', expected '" + spec.ShaderName + "'";
                return null;
            }
            return material;
        }
        why = "material '" + spec.MaterialName + "' not on that renderer";
        return null;
    }

    // DEVELOPER DIAGNOSTIC (PreviewWheelDiagnostic=2) ONLY: grey timber with no
    // Custom/Piece vertex stage, built from the role's native textures on Unity's
    // stock Standard shader.
    private static Material MakeRigidDiagnosticTimber(Material donor)
    {
        var shader = Shader.Find("Standard");
        // Shader.Find can return null when the shader is not available, so this falls back to an
        // ordinary clone and timber still resolves.
        if (shader == null)
            return new Material(donor) { name = "AviationPreview_" + PreviewRole.Timber };
        var material = new Material(shader) { name = "AviationPreview_" + PreviewRole.Timber };
        if (donor.HasProperty("_MainTex"))
            material.SetTexture("_MainTex", donor.GetTexture("_MainTex"));
        if (donor.HasProperty("_BumpMap") && donor.GetTexture("_BumpMap") != null)
        {
            material.SetTexture("_BumpMap", donor.GetTexture("_BumpMap"));
            // The Standard shader only samples the normal map when this keyword is enabled.
            material.EnableKeyword("_NORMALMAP");
        }
        if (donor.HasProperty("_Color"))
            material.SetColor("_Color", donor.GetColor("_Color"));
        material.SetFloat("_Metallic", 0f);
        // Falls back to 0.25 when the donor has no _Glossiness.
        material.SetFloat("_Glossiness", donor.HasProperty("_Glossiness") ? donor.GetFloat("_Glossiness") : 0.25f);
        return material;
    }

    /// <summary>
    /// Writes only properties the shader declares, so the same tuning code is harmless across
    /// donors with different shaders.
    /// </summary>
    private static void SetFloat(Material m, string property, float value)
    {
        if (m.HasProperty(property))
            m.SetFloat(property, value);
    }

    /// <summary>
    /// Restores scale 1 and offset 0 so the clone does not inherit the donor's texture tiling.
    /// </summary>
    private static void ResetTiling(Material m, string property)
    {
        if (m.HasProperty(property))
        {
            m.SetTextureScale(property, Vector2.one);
            m.SetTextureOffset(property, Vector2.zero);
        }
    }

    /// <summary>
    /// Changes only the owned clone, never the donor's shared material. TuneEngine, SetPanelEnamel
    /// and TuneTinted replace the colour outright, while the timber cases multiply the donor's
    /// colour.
    /// </summary>
    private static void Tune(PreviewRole role, Material m, int diagnostic = 0)
    {
        ResetTiling(m, "_MainTex");
        ResetTiling(m, "_BumpMap");
        switch (role)
        {
            case PreviewRole.Timber:
                SetFloat(m, "_ValueNoise", 0f);
                SetFloat(m, "_ValueNoiseVertex", 0f);
                SetFloat(m, "_MoveableObject", 1f);
                // DEVELOPER DIAGNOSTIC: Preview.WheelDiagnostic=1 keeps the
                // donor's vertex ripple over this native timber.
                if (diagnostic != 1)
                    SetFloat(m, "_RippleDistance", 0f);
                // Brightens the donor colour without clamping and keeps its alpha: a channel of
                // 0.6 becomes 0.75.
                SetFloat(m, "_BumpScale", 0.6f);
                if (m.HasProperty("_Color"))
                {
                    var c = m.GetColor("_Color");
                    m.SetColor("_Color", new Color(c.r * 1.25f, c.g * 1.25f, c.b * 1.25f, c.a));
                }
                break;
            case PreviewRole.Fabric:
                SetFloat(m, "_SwayDistance", 0f);
                SetFloat(m, "_RippleDistance", 0f);
                SetFloat(m, "_PushDistance", 0f);
                SetFloat(m, "_PushClothMode", 0f);
                SetFloat(m, "_AddSnow", 0f);
                SetFloat(m, "_CamCull", 0f);
                SetFloat(m, "_BumpScale", 0f);
                SetFloat(m, "_Glossiness", AviationMaterialPreviewMap.CanvasGlossiness);
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", new Color(AviationMaterialPreviewMap.CanvasTint[0], AviationMaterialPreviewMap.CanvasTint[1], AviationMaterialPreviewMap.CanvasTint[2], 1f));
                break;
            case PreviewRole.Hide:
                SetFloat(m, "_Cutoff", 0f);
                SetFloat(m, "_Mode", 0f);
                SetFloat(m, "_BumpScale", 0.35f);
                if (m.HasProperty("_Color"))
                {
                    var primary = m.GetColor("_Color");
                    // Only blue is raised and it is capped at 1: 0.5 becomes 0.675, while 0.8
                    // becomes 1.0 rather than 1.08.
                    m.SetColor("_Color", new Color(primary.r, primary.g, Mathf.Min(1f, primary.b * 1.35f), primary.a));
                }
                break;
            case PreviewRole.Iron:
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", new Color(0.42f, 0.42f, 0.45f, 1f));
                SetFloat(m, "_Metallic", 0.45f);
                SetFloat(m, "_Glossiness", 0.4f);
                break;
            case PreviewRole.SwitchBlack:
                TuneEngine(m, new Color(0.12f, 0.12f, 0.13f, 1f), 0f, 0.3f, 0.3f);
                break;
            case PreviewRole.SwitchPanelRed:
                SetPanelEnamel(m, new Color(0.76f, 0.18f, 0.13f, 1f), 0.05f, 0.25f);
                break;
            case PreviewRole.SwitchKnobRed:
                SetPanelEnamel(m, new Color(0.72f, 0.17f, 0.12f, 1f), 0.05f, 0.3f);
                break;
            case PreviewRole.SwitchPanelBlack:
                SetPanelEnamel(m, new Color(0.035f, 0.035f, 0.04f, 1f), 0.1f, 0.55f);
                break;
            case PreviewRole.SwitchMetal:
                TuneEngine(m, new Color(1.39f, 1.40f, 1.42f, 1f), AviationMaterialPreviewMap.CasingSteelMetallic, AviationMaterialPreviewMap.CasingSteelSmoothness, AviationMaterialPreviewMap.CasingSteelBumpScale);
                break;
            case PreviewRole.HandleRed:
                TuneTinted(m, new Color(0.88f, 0.28f, 0.21f, 1f), 0.1f, 0.36f);
                break;
            case PreviewRole.WireRed:
                TuneTinted(m, new Color(0.85f, 0.28f, 0.22f, 1f), 0f, 0.2f);
                break;
            case PreviewRole.EngineCasing:
                TuneEngine(m, new Color(1.40f, 1.44f, 1.56f, 1f), 0.2f, 0.54f, 0.18f);
                break;
            case PreviewRole.EngineFins:
                TuneEngine(m, new Color(0.66f, 0.68f, 0.72f, 1f), 0.55f, 0.58f, 0.22f);
                break;
            case PreviewRole.EngineLeads:
                TuneEngine(m, new Color(0.05f, 0.05f, 0.057f, 1f), 0f, 0.45f, 0f);
                break;
            // The albedo is not set here; ApplyPart copies it later from a placeholder through
            // AttachCasingTextures.
            case PreviewRole.CasingWeathered:
                SetFloat(m, "_BumpScale", AviationMaterialPreviewMap.CasingSteelBumpScale);
                SetFloat(m, "_Metallic", AviationMaterialPreviewMap.CasingSteelMetallic);
                SetFloat(m, "_Glossiness", AviationMaterialPreviewMap.CasingSteelSmoothness);
                SetFloat(m, "_GlossMapScale", AviationMaterialPreviewMap.CasingSteelSmoothness);
                break;
            case PreviewRole.ExhaustBore:
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", new Color(AviationMaterialPreviewMap.ExhaustBoreColorR, AviationMaterialPreviewMap.ExhaustBoreColorG, AviationMaterialPreviewMap.ExhaustBoreColorB, 1f));
                SetFloat(m, "_Metallic", AviationMaterialPreviewMap.ExhaustBoreMetallic);
                SetFloat(m, "_Glossiness", AviationMaterialPreviewMap.ExhaustBoreSmoothness);
                SetFloat(m, "_GlossMapScale", AviationMaterialPreviewMap.ExhaustBoreSmoothness);
                break;
            case PreviewRole.ExhaustIron:
                TuneEngine(m, new Color(0.66f, 0.68f, 0.72f, 1f), 0.55f, 0.58f, 0.22f);
                break;
            case PreviewRole.PropellerWoodLight:
                TunePropellerTimber(m, 2.05f, 1.55f, 1.12f, 0.45f);
                break;
            case PreviewRole.PropellerWoodDark:
                TunePropellerTimber(m, 1.50f, 1.12f, 0.80f, 0.45f);
                break;
            case PreviewRole.PropellerTipRed:
                // These factors are PropellerTipRedMultiplier, so CreateTipStyleClone
                // re-tints from the right base.
                TunePropellerTimber(m, PropellerTipRedMultiplier.r, PropellerTipRedMultiplier.g, PropellerTipRedMultiplier.b, 0.35f);
                // This glossiness is written after TunePropellerTimber, so it overrides any
                // glossiness the donor carried.
                if (m.HasProperty("_Glossiness"))
                    m.SetFloat("_Glossiness", 0.12f);
                break;
            case PreviewRole.WheelIron:
                SetFloat(m, "_RippleDistance", 0f);
                SetFloat(m, "_ValueNoise", 0f);
                SetFloat(m, "_ValueNoiseVertex", 0f);
                SetFloat(m, "_MoveableObject", 1f);
                break;
            case PreviewRole.WireBlue:
                TuneTinted(m, new Color(0.45f, 0.58f, 0.78f, 1f), 0f, 0.2f);
                break;
            case PreviewRole.Tin:
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", new Color(0.86f, 0.87f, 0.89f, 1f));
                SetFloat(m, "_Metallic", 0.85f);
                SetFloat(m, "_Glossiness", 0.58f);
                break;
        }
    }

    // Gives the casing clone the placeholder's light-steel albedo.
    // False leaves the clone albedo-less - the caller logs the loss openly.
    private static bool AttachCasingTextures(Material clone, Material placeholder)
    {
        // Any missing material, property or texture returns false without changing the clone.
        if (clone == null || placeholder == null ||
            !placeholder.HasProperty("_MainTex") || !clone.HasProperty("_MainTex"))
            return false;
        var texture = placeholder.GetTexture("_MainTex");
        // A placeholder texture that is not exactly 256 by 256 is treated as missing.
        if (texture == null || texture.width != 256 || texture.height != 256)
            return false;
        clone.SetTexture("_MainTex", texture);
        return true;
    }

    /// <summary>
    /// Multiplies the donor colour per channel, keeps alpha, and zeroes the same vertex and noise
    /// fields as the timber case.
    /// </summary>
    private static void TunePropellerTimber(Material m, float r, float g, float b, float bump)
    {
        SetFloat(m, "_ValueNoise", 0f);
        SetFloat(m, "_ValueNoiseVertex", 0f);
        SetFloat(m, "_MoveableObject", 1f);
        // No wind ripple on a rotating prop blade.
        SetFloat(m, "_RippleDistance", 0f);
        SetFloat(m, "_BumpScale", bump);
        if (m.HasProperty("_Color"))
        {
            var c = m.GetColor("_Color");
            m.SetColor("_Color", new Color(c.r * r, c.g * g, c.b * b, c.a));
        }
    }

    private static void TuneEngine(Material m, Color tint, float metallic, float smoothness, float bump)
    {
        if (m.HasProperty("_Color"))
            m.SetColor("_Color", tint);
        SetFloat(m, "_BumpScale", bump);
        SetFloat(m, "_Metallic", metallic);
        SetFloat(m, "_Glossiness", smoothness);
    }

    /// <summary>
    /// Differs from TuneEngine by also setting _GlossMapScale and forcing bump strength to zero.
    /// </summary>
    private static void SetPanelEnamel(Material m, Color colour, float metallic, float smoothness)
    {
        if (m.HasProperty("_Color"))
            m.SetColor("_Color", colour);
        SetFloat(m, "_Metallic", metallic);
        SetFloat(m, "_Glossiness", smoothness);
        SetFloat(m, "_GlossMapScale", smoothness);
        SetFloat(m, "_BumpScale", 0f);
    }

    /// <summary>
    /// Uses a fixed bump strength of 0.4 for every tinted role.
    /// </summary>
    private static void TuneTinted(Material m, Color tint, float metallic, float smoothness)
    {
        if (m.HasProperty("_Color"))
            m.SetColor("_Color", tint);
        SetFloat(m, "_BumpScale", 0.4f);
        SetFloat(m, "_Metallic", metallic);
        SetFloat(m, "_Glossiness", smoothness);
    }

    // ===== lifecycle =====
    internal static readonly Color PropellerTipRedMultiplier = new Color(2.00f, 0.55f, 0.42f, 1f);

    // Plugin unload end: destroys the plugin's own clones only (never a shared game
    // material) and clears the caches so no destroyed native handle lingers.
    internal static void DestroyAllForPluginUnload()
    {
        // Failed flags are cleared as well, so after a reload every role, including any that gave
        // up, is resolved again from scratch.
        for (var i = 0; i < s_owned.Length; i++)
        {
            if (s_owned[i] != null)
            {
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(s_owned[i]);
                else
                    UnityEngine.Object.DestroyImmediate(s_owned[i]);
            }
            s_owned[i] = null;
            s_failed[i] = false;
        }
        s_attempts = 0;
        s_summaryLogged = false;
        s_casingTexturesAttached = false;
        // Clearing the keys lets every once-only warning appear again after a reload.
        s_onceKeys.Clear();
    }

    // Test-only full reset.
    internal static void DebugReset()
    {
        // Also drops the test seams and zeroes the counters that unload alone leaves in place.
        DestroyAllForPluginUnload();
        PrefabLookupOverride = null;
        SceneReadyOverride = null;
        DebugMaterialsCreated = 0;
        DebugApplyCalls = 0;
        DebugRenderersAssigned = 0;
    }
}
