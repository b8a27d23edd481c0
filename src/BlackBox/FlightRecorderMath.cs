using System;

namespace ValheimAviation.BlackBox
{
    /// <summary>
    /// The flight recorder's pure arithmetic: storage budgets, sample cadence and the derived
    /// attitude values, free of Unity types so they can be tested alone.
    /// </summary>
    internal static class FlightRecorderMath
    {
        // Below this squared length the projection of world up is too short to give a direction
        // (the nose points almost straight up or down).
        private const float BankHeadingMinSqrMagnitude = 1e-6f;

        /// <summary>True when the flights already on disk fill the total budget.</summary>
        public static bool TotalBudgetExceeded(long existingBytes, long maxTotalBytes)
        {
            return existingBytes >= maxTotalBytes;
        }

        /// <summary>
        /// The new flight may use the smaller of its own cap and what is left of the total, less
        /// the reserve kept for the closing records; never below zero.
        /// </summary>
        public static long EffectiveMaxBytesPerFlight(long maxBytesPerFlight, long existingBytes, long maxTotalBytes, long reserveBytes)
        {
            long room = Math.Min(maxBytesPerFlight, maxTotalBytes - existingBytes);
            return Math.Max(0L, room - reserveBytes);
        }

        /// <summary>
        /// True once a whole interval has passed since the last sample. The first sample (last
        /// at negative infinity) always passes, and a zero interval passes every call.
        /// </summary>
        public static bool ShouldEmitRegularSample(double elapsedSeconds, double lastSampleAtSeconds, float intervalSeconds)
        {
            return elapsedSeconds - lastSampleAtSeconds >= intervalSeconds;
        }

        /// <summary>Change per second between two readings; 0 without a positive time step.</summary>
        public static float RateOfChange(float previous, float current, float dt)
        {
            return dt > 0f ? (current - previous) / dt : 0f;
        }

        /// <summary>
        /// Heading and bank are defined while world up, projected onto the plane across the
        /// nose, keeps a usable length.
        /// </summary>
        public static bool IsBankHeadingDefined(float sqrMagnitude)
        {
            return sqrMagnitude > BankHeadingMinSqrMagnitude;
        }

        /// <summary>
        /// The angle in degrees from the reference (world up projected across the nose,
        /// normalised) to the aircraft's up, turned about its forward axis: 0 wings level,
        /// positive with the right wing raised (as the parked roll), ±180 inverted.
        /// </summary>
        public static float BankDegSigned(float refX, float refY, float refZ, float upX, float upY, float upZ, float fwdX, float fwdY, float fwdZ)
        {
            // Measured in the plane across the nose: the aircraft's up is projected onto it too.
            double fLen = Math.Sqrt(fwdX * (double)fwdX + fwdY * (double)fwdY + fwdZ * (double)fwdZ);
            if (fLen <= 0d)
            {
                return 0f;
            }
            double fx = fwdX / fLen, fy = fwdY / fLen, fz = fwdZ / fLen;
            double upAlong = upX * fx + upY * fy + upZ * fz;
            double ux = upX - upAlong * fx, uy = upY - upAlong * fy, uz = upZ - upAlong * fz;
            // cross(ref, up) lies along forward; its component there is the sine, the dot product
            // the cosine.
            double cx = refY * uz - refZ * uy;
            double cy = refZ * ux - refX * uz;
            double cz = refX * uy - refY * ux;
            double sin = cx * fx + cy * fy + cz * fz;
            double cos = refX * ux + refY * uy + refZ * uz;
            return (float)(Math.Atan2(sin, cos) * (180d / Math.PI));
        }
    }
}
