using System.Reflection;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The timed-action progress bar, drawn by cloning the native widget rather
    /// than re-implementing it. The basis is Hud's <c>m_actionBarRoot</c>
    /// GameObject, read by reflection, whose "bar" child is resized along its
    /// width to show the fraction. The clone's GuiBar scripts are disabled so
    /// they cannot overwrite the manual width. The bar is shown while the
    /// refuel action runs and the clone is destroyed on completion,
    /// cancellation or cleanup. A missing template or child silently skips the
    /// bar.
    /// </summary>
    internal static class AviationRefuelProgressBar
    {
        internal const string Label = "Refuelling";
        internal const string CloneName = "AviationRefuelBar";
        /// <summary>#FFCE00 - the fill yellow.</summary>
        internal static readonly Color FillColor = new Color(1f, 0.80689656f, 0f, 1f);

        /// <summary>
        /// Debug seam: when set, supplies the action-bar template instead of the
        /// live Hud.m_actionBarRoot, so the clone/fill/label/cleanup path is
        /// testable without a rendered HUD. Tests only.
        /// </summary>
        internal static System.Func<GameObject> DebugTemplateOverride;

        private static FieldInfo s_rootField;
        private static GameObject s_clone;
        private static RectTransform s_bar;
        private static float s_fullWidth;
        private static Component s_label;
        private static PropertyInfo s_labelText;
        private static string s_lastLabel;

        internal static bool IsVisible { get; private set; }

        internal static int DebugShowCount { get; private set; }
        internal static int DebugNativeDeferrals { get; private set; }
        internal static float DebugLastProgress { get; private set; }
        internal static GameObject DebugClone { get { return s_clone; } }
        internal static float DebugFullWidth { get { return s_fullWidth; } }

        private static GameObject ResolveTemplate()
        {
            if (DebugTemplateOverride != null)
            {
                return DebugTemplateOverride();
            }
            var hud = Hud.instance;
            if (hud == null)
            {
                return null;
            }
            if (s_rootField == null)
            {
                // Read by reflection because the field is not reachable from the mod; looked up
                // once and cached.
                s_rootField = typeof(Hud).GetField("m_actionBarRoot",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            // Null when the field is missing or holds something other than a GameObject, which
            // skips the bar.
            return s_rootField != null ? s_rootField.GetValue(hud) as GameObject : null;
        }

        private static Transform FindDescendant(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                // The root is skipped so a clone that is itself named "bar" or "Text" is not
                // returned.
                if (t != root && t.name == name)
                {
                    return t;
                }
            }
            return null;
        }

        private static void DestroyClone()
        {
            // All cached references are cleared before the destroy, so a throw in Destroy still
            // leaves a clean state for the next EnsureClone.
            var clone = s_clone;
            s_clone = null;
            s_bar = null;
            s_label = null;
            s_labelText = null;
            s_lastLabel = null;
            s_fullWidth = 0f;
            if (clone == null)
            {
                return;
            }
            // Deactivated first because Destroy is deferred to the frame end and the clone would
            // otherwise render once more.
            clone.SetActive(false);
            if (Application.isPlaying)
            {
                Object.Destroy(clone);
            }
            else
            {
                Object.DestroyImmediate(clone);
            }
        }

        private static bool EnsureClone(GameObject template)
        {
            // Reused only while it still sits under the template's parent; a reparented HUD forces
            // a fresh clone.
            if (s_clone != null && s_bar != null && s_clone.transform.parent == template.transform.parent)
            {
                return true;
            }
            DestroyClone();
            var clone = Object.Instantiate(template, template.transform.parent, false);
            clone.name = CloneName;
            var bar = FindDescendant(clone.transform, "bar") as RectTransform;
            if (bar == null)
            {
                // Destroyed immediately and reported false; each later Show retries the clone and
                // logs again.
                Object.DestroyImmediate(clone);
                Debug.LogWarning("AVIATION_REFUEL: the native action bar has no 'bar' child - no progress bar this session.");
                return false;
            }
            // Disable only the clone's GuiBar scripts: they would otherwise
            // overwrite Show's width in the same frame.
            foreach (var mb in clone.GetComponents<MonoBehaviour>())
            {
                if (mb != null && mb.GetType().Name == "GuiBar")
                {
                    mb.enabled = false;
                }
            }
            // Recolour the bar's image to the fill yellow.
            foreach (var comp in bar.GetComponents<Component>())
            {
                if (comp == null || comp.GetType().Name != "Image")
                {
                    continue;
                }
                // Looked up by name and reflection, so no compile-time dependency on the UI
                // assembly is needed.
                var colorProp = comp.GetType().GetProperty("color");
                if (colorProp != null)
                {
                    colorProp.SetValue(comp, FillColor, null);
                }
            }
            var textTransform = FindDescendant(clone.transform, "Text");
            if (textTransform != null)
            {
                foreach (var comp in textTransform.GetComponents<Component>())
                {
                    var textProp = comp != null ? comp.GetType().GetProperty("text") : null;
                    // The first component with a string "text" property becomes the label; without
                    // one the bar has no label.
                    if (textProp != null && textProp.PropertyType == typeof(string))
                    {
                        s_label = comp;
                        s_labelText = textProp;
                        break;
                    }
                }
            }
            var rect = clone.transform as RectTransform;
            float width = rect != null ? rect.rect.width : 0f;
            // Falls back to the bar's own width when the root width is 1 or less, and never below
            // 1. Example: root 0 wide, bar 180 → full width 180.
            s_fullWidth = width > 1f ? width : Mathf.Max(bar.sizeDelta.x, 1f);
            s_clone = clone;
            s_bar = bar;
            return true;
        }

        /// <summary>
        /// Draw the bar at this fraction. Returns false when a native timed
        /// action owns the action bar this frame (the clone is hidden then) or
        /// the template cannot be resolved.
        /// </summary>
        internal static bool Show(float progress01, bool nativeActionActive, string label = Label)
        {
            // A native timed action takes priority; the clone is destroyed, not just hidden, and
            // rebuilt on the next Show.
            if (nativeActionActive)
            {
                DebugNativeDeferrals++;
                Hide();
                return false;
            }
            try
            {
                var template = ResolveTemplate();
                if (template == null || !EnsureClone(template))
                {
                    return false;
                }
                if (!s_clone.activeSelf)
                {
                    s_clone.SetActive(true);
                }
                // Example: full width 200 and progress 0.4 give an 80-wide bar; values outside
                // 0..1 are clamped.
                float clamped = AviationMath.Clamp01(progress01);
                s_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s_fullWidth * clamped);
                // The label is written only when it changes, not every frame.
                if (s_label != null && s_lastLabel != label)
                {
                    s_labelText.SetValue(s_label, label, null);
                    s_lastLabel = label;
                }
                IsVisible = true;
                DebugLastProgress = clamped;
                DebugShowCount++;
                return true;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("AVIATION_REFUEL: the progress bar update threw (ignored): " + e.Message);
                return false;
            }
        }

        internal static void Hide()
        {
            // Nothing to do when already hidden and no clone exists, so Hide is cheap to call
            // every termination.
            if (!IsVisible && s_clone == null)
            {
                return;
            }
            IsVisible = false;
            try
            {
                DestroyClone();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("AVIATION_REFUEL: removing the progress bar threw (ignored): " + e.Message);
            }
        }

        /// <summary>Test hygiene: destroy the clone and restore defaults.</summary>
        internal static void DebugReset()
        {
            Hide();
            IsVisible = false;
            DebugTemplateOverride = null;
            DebugShowCount = 0;
            DebugNativeDeferrals = 0;
            DebugLastProgress = 0f;
        }
    }
}
