using System;

namespace ValheimAviation
{
    /// <summary>
    /// Verified pilot release.
    ///
    /// The rule is: try the normal detach, RE-CHECK, run cleanup once the attachment is verified cleared, and force
    /// the clear only if the pilot is STILL engaged. A throwing normal detach never means the cleanup is skipped
    /// when the attachment did clear.
    /// </summary>
    internal static class AviationPilotRelease
    {
        internal const int MaxReleaseAttempts = 4;

        internal enum Outcome { Pending, NoPilot, Released, ForcedClear, Failed }

        /// <summary>
        /// Model of the attachment state as a set of callbacks.
        /// </summary>
        public sealed class Attachment
        {
            public Func<bool> IsAttached;
            public Action NormalDetach;
            public Action ForceClear;
            public Action Cleanup;
        }

        internal static Outcome Run(Attachment attachment, out string detail, out bool cleanupFailed)
        {
            detail = null;
            cleanupFailed = false;
            if (attachment == null || attachment.IsAttached == null)
            {
                detail = "no attachment";
                return Outcome.NoPilot;
            }

            // An unreadable state fails before any detach is attempted.
            if (!SafeIsAttached(attachment, out bool attached, out detail)) return Outcome.Failed;
            if (!attached)
            {
                detail = "pilot not attached to this aircraft";
                return Outcome.NoPilot;
            }

            string normalError = null;
            // NormalDetach may be null. A throw is recorded but does not stop the re-check.
            try { attachment.NormalDetach?.Invoke(); }
            catch (Exception e) { normalError = "normal detach threw: " + e.GetType().Name + ": " + e.Message; }

            // The normal detach may have cleared the attachment even though it threw. After a VERIFIED clear, run
            // one bounded cleanup.
            if (SafeIsAttached(attachment, out bool afterNormal, out string afterNormalError) && !afterNormal)
            {
                string cleanupError = RunCleanup(attachment);
                cleanupFailed = cleanupError != null;
                detail = (normalError != null ? normalError + " (but the attachment was verified cleared); " : "normal detach verified; ")
                    + (cleanupError ?? "cleanup ok");
                return Outcome.Released;
            }

            // Gives the later detail text a reason even when the normal detach did not throw.
            if (normalError == null) normalError = "normal detach left the pilot attached" + (afterNormalError != null ? " / " + afterNormalError : "");

            string forcedError = null;
            try { attachment.ForceClear?.Invoke(); }
            catch (Exception e) { forcedError = "forced clear threw: " + e.GetType().Name + ": " + e.Message; }

            // An unreadable state here counts as not cleared, so the outcome is Failed.
            if (SafeIsAttached(attachment, out bool afterForced, out string afterForcedError) && !afterForced)
            {
                string cleanupError = RunCleanup(attachment);
                cleanupFailed = cleanupError != null;
                detail = normalError + "; forced clear verified" + (forcedError != null ? " (" + forcedError + ")" : "") + "; "
                    + (cleanupError ?? "cleanup ok");
                return Outcome.ForcedClear;
            }

            detail = normalError + "; " + (forcedError ?? "forced clear did not clear the attachment")
                + (afterForcedError != null ? " / " + afterForcedError : "") + " - pilot release NOT verified";
            return Outcome.Failed;
        }

        private static bool SafeIsAttached(Attachment attachment, out bool attached, out string problem)
        {
            // Defaults to attached, so an unreadable state is never mistaken for a cleared one.
            attached = true;
            problem = null;
            try { attached = attachment.IsAttached(); return true; }
            catch (Exception e)
            {
                problem = "attachment state unreadable: " + e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        // Its failure must not block the verified endpoint.
        internal static string RunCleanup(Attachment attachment)
        {
            // With no cleanup callback the cleanup counts as successful. Each path in Run calls
            // this at most once.
            if (attachment.Cleanup == null) return null;
            try { attachment.Cleanup(); return null; }
            catch (Exception e) { return "cleanup threw - camera/control recovery NOT confirmed (attachment itself is cleared): " + e.GetType().Name + ": " + e.Message; }
        }
    }
}
