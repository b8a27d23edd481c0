namespace ValheimAviation
{
    /// <summary>
    /// Whoever holds a refuel or a can pour: the cancel conditions, the position and inventory,
    /// the crafting animation and the messages. The local player in play, a plain double in the
    /// game-free harness.
    /// </summary>
    internal interface IRefuelActor
    {
        /// <summary>False once the actor is gone, which ends a running pour.</summary>
        bool IsValid { get; }

        bool IsDead { get; }

        bool IsAttached { get; }

        UnityEngine.Vector3 Position { get; }

        bool IsMoveInput { get; }

        bool IsGrounded { get; }

        /// <summary>A native action (action queue, open station) the pour must not fight.</summary>
        bool IsNativeActionActive { get; }

        Inventory Inventory { get; }

        /// <summary>True only when the animation was taken, so the caller owes one EndAnimation.</summary>
        bool BeginAnimation();

        void EndAnimation();

        void ShowMessage(string text);
    }
}
