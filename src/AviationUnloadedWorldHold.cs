using System;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Holds an unpiloted aircraft still while the world around it is not simulated (outside the
    /// game's active area), so it cannot fall through terrain that is not there. A pilot releases
    /// the hold at once; otherwise it is released once the area has been back for
    /// <see cref="ThawAfterSeconds"/> without a break, so the ground has loaded under it.
    /// </summary>
    internal sealed class AviationUnloadedWorldHold
    {
        public const double ThawAfterSeconds = 1.5;

        public enum HoldAction
        {
            None,
            Freeze,
            Thaw
        }

        private readonly Func<double> _clock;
        private double _backSince = double.NaN;

        /// <param name="clock">Seconds of game time; the physics clock when null.</param>
        public AviationUnloadedWorldHold(Func<double> clock = null)
        {
            _clock = clock ?? (() => Time.fixedTime);
        }

        public bool Held { get; private set; }

        /// <summary>
        /// One physics step: Freeze once when the aircraft goes unpiloted outside the active area,
        /// Thaw once when it is released, None otherwise.
        /// </summary>
        public HoldAction Step(bool piloted, bool insideActiveArea)
        {
            if (!Held)
            {
                if (piloted || insideActiveArea)
                {
                    return HoldAction.None;
                }
                Held = true;
                _backSince = double.NaN;
                return HoldAction.Freeze;
            }

            if (piloted)
            {
                Held = false;
                return HoldAction.Thaw;
            }

            if (!insideActiveArea)
            {
                // The area flickered away again: the wait starts over.
                _backSince = double.NaN;
                return HoldAction.None;
            }

            double now = _clock();
            if (double.IsNaN(_backSince))
            {
                _backSince = now;
            }
            if (now - _backSince < ThawAfterSeconds)
            {
                return HoldAction.None;
            }
            Held = false;
            return HoldAction.Thaw;
        }
    }
}
