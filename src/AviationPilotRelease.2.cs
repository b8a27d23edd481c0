/*
 * Decides whether a pilot's release from an aircraft can be reported as done, and does so only
 * from the attachment's own attached-state reading rather than from whether a detach call
 * returned. Run first reads the state, then tries the normal detach and reads again, and only then
 * tries a forced clear and reads once more. Cleanup runs only after a reading shows the pilot
 * clear. Every exception from the supplied delegates is caught and turned into text in the detail
 * string.
 */
using System;

namespace ValheimAviation
{
    /// <summary>
    /// Pilot-release fallback, kept pure so it can be exercised without a game.
    ///
    /// The caller owns the actual attachment; this decides only whether the release is
    /// verified — never on "the attempt returned", always on the attachment's own
    /// IsAttached reading.
    /// </summary>
    internal static class AviationPilotRelease
    {
        internal const int MaxReleaseAttempts = 4;

        internal enum Outcome
        {
            Pending,
            NoPilot,
            Released,
            ForcedClear,
            Failed,
        }

        /// <summary>
        /// A bundle of delegates supplied by the caller. IsAttached is required, and Run returns
        /// NoPilot without it. NormalDetach, ForceClear and Cleanup may each be null, which is
        /// treated as a step that did nothing.
        /// </summary>
        public sealed class Attachment
        {
            public Func<bool> IsAttached;
            public Action NormalDetach;
            public Action ForceClear;
            public Action Cleanup;
        }

        /// <summary>
        /// Release once, verified.  Sequence: the normal detach, then verify; only if it did not
        /// verify, ForceClear, then verify again.  Cleanup runs only once the pilot is verified
        /// clear, and a cleanup failure is reported but never retried.
        /// </summary>
        internal static Outcome Run(Attachment attachment, out string detail, out bool cleanupFailed)
        {
            detail = null;
            cleanupFailed = false;
            if (attachment == null || attachment.IsAttached == null)
            {
                detail = "no attachment";
                return Outcome.NoPilot;
            }

            // An unreadable starting state ends the run as Failed before any detach is attempted,
            // with the read error left in detail.
            if (!SafeIsAttached(attachment, out bool attached, out detail))
            {
                return Outcome.Failed; // cannot verify; never touch the attachment blind
            }

            if (!attached)
            {
                detail = "pilot not attached to this aircraft";
                return Outcome.NoPilot;
            }

            // A throwing detach is recorded but not fatal, because only the next reading decides
            // the outcome.
            string normalProblem = null;
            try
            {
                attachment.NormalDetach?.Invoke();
            }
            catch (Exception ex)
            {
                normalProblem = "normal detach threw: " + ex.GetType().Name + ": " + ex.Message;
            }

            // Only a successful read that returns false counts as released. A throwing read falls
            // through to the forced clear, and its message is appended to the failure text.
            if (SafeIsAttached(attachment, out bool after1, out string verifyProblem) && !after1)
            {
                string cleanupProblem = RunCleanup(attachment);
                cleanupFailed = cleanupProblem != null;
                // The message on the plain path is "normal detach verified; cleanup ok". If the
                // detach threw but the reading still shows clear, the exception text is kept with
                // a "verified cleared" note.
                detail = (normalProblem != null ? normalProblem + " (but the attachment was verified cleared); " : "normal detach verified; ")
                    + (cleanupProblem ?? "cleanup ok");
                return Outcome.Released;
            }

            // Because + binds tighter than ??, the " / verifyProblem" suffix is attached only to
            // the default text. When the detach threw, its own message is kept and the verify
            // error is not added.
            normalProblem = normalProblem ?? "normal detach left the pilot attached"
                + (verifyProblem != null ? " / " + verifyProblem : "");

            string forceProblem = null;
            try
            {
                attachment.ForceClear?.Invoke();
            }
            catch (Exception ex)
            {
                forceProblem = "forced clear threw: " + ex.GetType().Name + ": " + ex.Message;
            }

            if (SafeIsAttached(attachment, out bool after2, out string verifyProblem2) && !after2)
            {
                string cleanupProblem = RunCleanup(attachment);
                cleanupFailed = cleanupProblem != null;
                detail = normalProblem + "; forced clear verified" + (forceProblem != null ? " (" + forceProblem + ")" : "") + "; "
                    + (cleanupProblem ?? "cleanup ok");
                return Outcome.ForcedClear;
            }

            // The detail joins the normal-path text, the forced-clear text and any read error, and
            // ends with "NOT verified".
            detail = normalProblem + "; " + (forceProblem ?? "forced clear did not clear the attachment")
                + (verifyProblem2 != null ? " / " + verifyProblem2 : "") + " - pilot release NOT verified";
            return Outcome.Failed;
        }

        /// <summary>
        /// attached starts as true, so a failed read never looks like a clear pilot to a caller
        /// that ignores the return value.
        /// </summary>
        private static bool SafeIsAttached(Attachment attachment, out bool attached, out string problem)
        {
            attached = true;
            problem = null;
            try
            {
                attached = attachment.IsAttached();
                return true;
            }
            catch (Exception ex)
            {
                problem = "attachment state unreadable: " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns null when there is no Cleanup delegate or when it succeeds, and returns a
        /// message when it throws. Run calls it only after a verified clear, and never calls it
        /// twice.
        /// </summary>
        internal static string RunCleanup(Attachment attachment)
        {
            if (attachment.Cleanup == null)
            {
                return null;
            }

            try
            {
                attachment.Cleanup();
                return null;
            }
            catch (Exception ex)
            {
                return "cleanup threw - camera/control recovery NOT confirmed (attachment itself is cleared): "
                    + ex.GetType().Name + ": " + ex.Message;
            }
        }
    }
}
