using System.Collections.Generic;

namespace ValheimAviation
{
    /// <summary>
    /// The debug double: every cancel condition, the animation ownership and the message are
    /// plain fields, so the game-free harness drives them exactly like the real player.
    /// </summary>
    internal sealed class DebugRefuelActor : IRefuelActor
    {
        /// <summary>
        /// Defaults describe a live, grounded, idle player, so a fresh instance passes every cancel
        /// check until a field is changed.
        /// </summary>
        public bool Valid = true;
        public bool Dead;
        public bool Attached;
        public bool MoveInput;
        public bool Grounded = true;
        public bool NativeAction;
        public UnityEngine.Vector3 PositionValue;
        public Inventory InventoryValue;
        /// <summary>
        /// ShowMessage appends every text as given, including null or empty.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        public int AnimationStarts;
        public int AnimationEnds;
        public bool AnimationRunning;
        public bool AnimationAllowed = true;

        /// <summary>Optional owned writer, so the harness proves never-clobber ownership too.</summary>
        public RefuelCraftingAnimation Animation;

        public bool IsValid
        {
            get { return Valid; }
        }

        public bool IsDead
        {
            get { return Dead; }
        }

        public bool IsAttached
        {
            get { return Attached; }
        }

        public UnityEngine.Vector3 Position
        {
            get { return PositionValue; }
        }

        public bool IsMoveInput
        {
            get { return MoveInput; }
        }

        public bool IsGrounded
        {
            get { return Grounded; }
        }

        public bool IsNativeActionActive
        {
            get { return NativeAction; }
        }

        public Inventory Inventory
        {
            get { return InventoryValue; }
        }

        /// <summary>
        /// The counter and the running flag change only when this returns true. If the owned writer
        /// refuses, for example because the current value is non-zero, nothing is counted.
        /// </summary>
        public bool BeginAnimation()
        {
            if (!AnimationAllowed || AnimationRunning)
            {
                return false;
            }

            if (Animation != null && !Animation.Begin())
            {
                return false;
            }

            AnimationStarts++;
            AnimationRunning = true;
            return true;
        }

        /// <summary>
        /// Always counts an end and clears the running flag, even without a matching start. The
        /// writer's End itself restores nothing unless it still owns the value.
        /// </summary>
        public void EndAnimation()
        {
            AnimationEnds++;
            AnimationRunning = false;
            if (Animation != null)
            {
                Animation.End();
            }
        }

        public void ShowMessage(string text)
        {
            Messages.Add(text);
        }
    }
}
