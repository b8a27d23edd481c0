/*
 * Adapts the local Player to the refuel actor contract, treating a null player as dead and reading
 * it as not attached, not moving and not grounded. The crafting-animation integer is written
 * through the player's synced animation and read back through the animator found by reflection. A
 * RefuelCraftingAnimation is created lazily on the first BeginAnimation and then reused, so its
 * ownership state carries over from Begin to End. The workbench animation value is read from the
 * live prefab when possible and cached only after a positive live read.
 */
using System;
using System.Reflection;

namespace ValheimAviation
{
    /// <summary>
    /// The local player as a refuel actor: cancel conditions read off the game's own state
    /// (death, attached state, a native action in progress), position/move/grounded reads,
    /// and the owned crafting-animation writer.  IsAttached is GetAttachPoint.
    /// </summary>
    internal sealed class PlayerRefuelActor : IRefuelActor
    {
        internal const string WorkbenchPrefabName = "piece_workbench";
        internal const string CraftingParameter = "crafting";

        /// <summary>
        /// -1 means "not resolved". Only a positive live prefab read is stored here, so fallback
        /// calls query the prefab again and log again.
        /// </summary>
        private static int s_workbenchValue = -1;

        private readonly Player _player;
        private RefuelCraftingAnimation _animation;

        // UnityEngine.Animator is found by type name and cached, so this file needs no
        // compile reference to an extra Unity module.
        private static Type s_animatorType;
        private static MethodInfo s_getInteger;

        internal PlayerRefuelActor(Player player)
        {
            _player = player;
        }

        public bool IsValid
        {
            // Only the current local player counts as valid. Any other player makes the actor
            // invalid.
            get { return _player != null && _player == Player.m_localPlayer; }
        }

        public bool IsDead
        {
            get { return _player == null || _player.IsDead(); }
        }

        public bool IsAttached
        {
            get { return _player != null && _player.GetAttachPoint() != null; }
        }

        public UnityEngine.Vector3 Position
        {
            get { return _player != null ? _player.transform.position : UnityEngine.Vector3.zero; }
        }

        public bool IsMoveInput
        {
            // 0.04 is the square of 0.2, so movement input counts only when the move direction is
            // longer than 0.2.
            get { return _player != null && _player.GetMoveDir().sqrMagnitude > 0.04f; }
        }

        public bool IsGrounded
        {
            get { return _player != null && _player.IsOnGround(); }
        }

        public bool IsNativeActionActive
        {
            get
            {
                // A queued game action or an active crafting station both count as a native action
                // in progress.
                return _player != null
                    && (_player.GetActionQueueCount() > 0 || _player.GetCurrentCraftingStation() != null);
            }
        }

        public Inventory Inventory
        {
            get { return _player != null ? _player.GetInventory() : null; }
        }

        internal Player Player
        {
            get { return _player; }
        }

        /// <summary>
        /// The workbench's useAnimation integer, read from the live prefab when the prefab system
        /// can already answer, else the verified constant.  Cached once a live read succeeds.
        /// </summary>
        internal static int WorkbenchValue()
        {
            if (s_workbenchValue > 0)
            {
                return s_workbenchValue;
            }

            int resolved = RefuelCraftingAnimation.VerifiedWorkbenchValue;
            string source = "verified constant (prefab not reachable yet)";
            try
            {
                UnityEngine.GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(WorkbenchPrefabName) : null;
                CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                // Non-positive prefab values are ignored and the verified constant is kept.
                if (station != null && station.m_useAnimation > 0)
                {
                    resolved = station.m_useAnimation;
                    source = "live " + WorkbenchPrefabName + " prefab";
                    s_workbenchValue = resolved;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(
                    "AVIATION_REFUEL: reading the workbench prefab failed (using the verified constant): " + ex.Message);
            }

            // Logged on every call not served from the cache, noting when the value differs from
            // the verified constant.
            UnityEngine.Debug.Log(
                "AVIATION_REFUEL: workbench crafting animation value " + resolved + " from the " + source
                + (resolved != RefuelCraftingAnimation.VerifiedWorkbenchValue
                    ? " - NOTE: differs from the verified " + RefuelCraftingAnimation.VerifiedWorkbenchValue : "."));
            return resolved;
        }

        /// <summary>
        /// Returns 0 when there is no player, no animator type or method, or no animator child.
        /// </summary>
        private int ReadCraftingInteger()
        {
            if (_player == null)
            {
                return 0;
            }

            // A failed type lookup leaves s_animatorType null, so the lookup is tried again on the
            // next read.
            if (s_animatorType == null)
            {
                s_animatorType = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
                if (s_animatorType != null)
                {
                    s_getInteger = s_animatorType.GetMethod("GetInteger", new[] { typeof(string) });
                }
            }

            if (s_animatorType == null || s_getInteger == null)
            {
                return 0; // no animator handle found: the animation degrades to nothing
            }

            UnityEngine.Component animator = _player.GetComponentInChildren(s_animatorType);
            return animator != null ? (int)s_getInteger.Invoke(animator, new object[] { CraftingParameter }) : 0;
        }

        public bool BeginAnimation()
        {
            if (_player == null)
            {
                return false;
            }

            try
            {
                ZSyncAnimation sync = _player.GetZAnim();
                if (sync == null)
                {
                    return false; // no synced animation: nothing to verify or restore
                }

                // Built once. The sync object captured here and the WorkbenchValue computed here
                // are reused by all later Begin and End calls.
                if (_animation == null)
                {
                    _animation = new RefuelCraftingAnimation(
                        () => _player != null && _player.GetCurrentCraftingStation() != null,
                        ReadCraftingInteger,
                        v => sync.SetInt(CraftingParameter, v),
                        WorkbenchValue());
                }

                // Returns false while this instance already owns the value, or when a station or
                // another writer holds it.
                return _animation.Begin();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(
                    "AVIATION_REFUEL: starting the workbench animation threw (the action continues without it): " + ex.Message);
                return false;
            }
        }

        public void EndAnimation()
        {
            // Nothing to restore when BeginAnimation never got as far as creating the writer.
            if (_animation == null)
            {
                return;
            }

            try
            {
                _animation.End();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(
                    "AVIATION_REFUEL: restoring the crafting animation threw (ignored): " + ex.Message);
            }
        }

        public void ShowMessage(string text)
        {
            // Null or empty text is not shown.
            if (_player != null && !string.IsNullOrEmpty(text))
            {
                _player.Message(MessageHud.MessageType.Center, text);
            }
        }
    }
}
