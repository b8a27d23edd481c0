using System;

namespace ValheimAviation
{
    /// <summary>
    /// One swing of the propeller by hand. A stroke lasts AviationController.CrankFailSeconds
    /// and turns the propeller half a turn: a hard pull that the compression slows to rest, so
    /// the turned share follows 1 - (1 - u)² over the stroke's progress u.
    /// </summary>
    internal sealed class AviationHandCrank
    {
        /// <summary>Half a turn of the two-bladed propeller per stroke.</summary>
        private const double StrokeDegrees = 180d;

        private float _elapsed;

        /// <summary>Strokes begun so far; a change tells a watcher that a new stroke failed.</summary>
        public int Count { get; private set; }
        public bool Active { get; private set; }
        public float RemainingSeconds { get; private set; }
        public float DegPerSecond { get; private set; }
        public double TurnedDegrees { get; private set; }

        public float Progress01
        {
            get { return Active ? _elapsed / AviationController.CrankFailSeconds : 0f; }
        }

        /// <summary>Share of the stroke's half turn reached at progress u (0..1).</summary>
        internal static double StrokeFraction01(double u)
        {
            u = u < 0d ? 0d : (u > 1d ? 1d : u);
            return 1d - (1d - u) * (1d - u);
        }

        // Rate at progress u, in degrees per second: the derivative of the stroke curve.
        private static float RateAt(double u)
        {
            return (float)(2d * (1d - u) * StrokeDegrees / AviationController.CrankFailSeconds);
        }

        /// <summary>
        /// Starts a stroke and counts it. A stroke already under way is left alone.
        /// </summary>
        public bool TryBegin()
        {
            if (Active)
            {
                return false;
            }

            Count++;
            Active = true;
            _elapsed = 0f;
            TurnedDegrees = 0d;
            RemainingSeconds = AviationController.CrankFailSeconds;
            DegPerSecond = RateAt(0d);
            return true;
        }

        public void Cancel()
        {
            Active = false;
            _elapsed = 0f;
            RemainingSeconds = 0f;
            DegPerSecond = 0f;
        }

        /// <summary>
        /// Advances the stroke by one physics step and returns the degrees swept in it; the
        /// stroke ends when its time runs out.
        /// </summary>
        public double Step(float dt)
        {
            if (!Active || dt <= 0f)
            {
                return 0d;
            }

            float seconds = AviationController.CrankFailSeconds;
            double before = StrokeFraction01(_elapsed / seconds);
            _elapsed = Math.Min(seconds, _elapsed + dt);
            double swept = (StrokeFraction01(_elapsed / seconds) - before) * StrokeDegrees;
            TurnedDegrees += swept;
            RemainingSeconds = seconds - _elapsed;
            if (RemainingSeconds <= 0f)
            {
                Cancel();
            }
            else
            {
                DegPerSecond = RateAt(_elapsed / seconds);
            }
            return swept;
        }

        /// <summary>Degrees the stroke will add within the next seconds, for render interpolation.</summary>
        public double LookAheadDegrees(float seconds)
        {
            if (!Active || seconds <= 0f)
            {
                return 0d;
            }

            float stroke = AviationController.CrankFailSeconds;
            return (StrokeFraction01((_elapsed + seconds) / stroke) - StrokeFraction01(_elapsed / stroke)) * StrokeDegrees;
        }
    }
}
