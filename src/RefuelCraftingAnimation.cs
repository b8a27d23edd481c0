using System;

namespace ValheimAviation
{
    /// <summary>
    /// Owned, restore-safe writer for the player's crafting animation integer.  The value is
    /// written only when no crafting station drives the player and the current value is 0, and
    /// it is restored to 0 only if it still holds the value this instance wrote: an external
    /// write is never overwritten.
    /// </summary>
    internal sealed class RefuelCraftingAnimation
    {
        internal const int VerifiedWorkbenchValue = 1;

        private readonly Func<bool> _stationOwnsPlayer;
        private readonly Func<int> _read;
        private readonly Action<int> _write;
        private readonly int _value;
        private bool _owned;

        internal RefuelCraftingAnimation(Func<bool> stationOwnsPlayer, Func<int> read,
            Action<int> write, int value)
        {
            _stationOwnsPlayer = stationOwnsPlayer;
            _read = read;
            _write = write;
            _value = value;
        }

        internal bool Owned
        {
            get { return _owned; }
        }

        internal int Value
        {
            get { return _value; }
        }

        internal bool Begin()
        {
            // A value of zero or less could not be told apart from "no animation" on restore, so
            // it is never written.
            if (_owned || _value <= 0)
            {
                return false;
            }

            // Never fight the station that already drives the animation, and never clobber
            // somebody else's non-zero value.
            if (_stationOwnsPlayer() || _read() != 0)
            {
                return false;
            }

            // Ownership is recorded only after the write. If the write throws, _owned stays false
            // and End does nothing.
            _write(_value);
            _owned = true;
            return true;
        }

        /// <summary>Restores 0 only if this instance verifiably owns the parameter's value.</summary>
        internal bool End()
        {
            if (!_owned)
            {
                return false;
            }

            // Ownership is dropped before the checks, so a declined restore is never attempted
            // again on a later End.
            _owned = false;
            if (_stationOwnsPlayer())
            {
                return false; // the station owns it now: leave it alone
            }

            // Any value other than ours, including 0, means someone else wrote it after us.
            if (_read() != _value)
            {
                return false; // already changed externally: never resurrect
            }

            _write(0);
            return true;
        }
    }
}
