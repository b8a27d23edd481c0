/*
 * Holds constants for the wall and table item stands: attach quaternions, positions, hanger boxes
 * and the table surface height. AttachMatrix turns an attach quaternion into a matrix through
 * AviationComponentLayout.FromQuaternion, and StandOffset inverts that matrix and adds
 * TableSurfaceY when resting a component on a table.
 */
namespace ValheimAviation
{
    // Where a displayed component attaches on wall and table item stands.
    internal static class AviationStandGeometry
    {
        internal const float WallPegFrontZ = 0.1460f;
        internal const float WallAttachZ = 0.147f;
        internal const float TableSurfaceY = 0.025f;

        internal const float PropellerWallClearance = 0.0015f;

        internal static readonly float[] WallAttachQuaternion = { 0f, 0.70710677f, 0.70710677f, 0f };
        /// <summary>
        /// (0, 0, 0, 1) is the identity rotation, so on a table the attach frame is the stand
        /// frame.
        /// </summary>
        internal static readonly float[] TableAttachQuaternion = {0f, 0f, 0f, 1f};

        /// <summary>
        /// The z value repeats WallAttachZ but is a separate literal, so changing one does not
        /// change the other.
        /// </summary>
        internal static readonly float[] WallAttachPosition = { 0f, 0f, 0.147f };
        internal static readonly float[] TableAttachPosition = { 0f, 0f, 0f };

        /// <summary>
        /// Static initialisers run in textual order. These two fields must stay below the
        /// quaternion arrays, or AttachEuler would read null.
        /// </summary>
        internal static readonly float[] WallAttachEuler = AttachEuler(true);
        internal static readonly float[] TableAttachEuler = AttachEuler(false);

        internal static float[,] AttachMatrix(bool wall)
        {
            return AviationComponentLayout.FromQuaternion(
                wall ? WallAttachQuaternion : TableAttachQuaternion);
        }

        internal static float[] AttachEuler(bool wall)
        {
            return AviationComponentLayout.ToEuler(
                AttachMatrix(wall));
        }

        internal static float PropellerActualPegGap => 0.002500002f;

        internal static readonly float[][] WallHanger =
            {
                new[] { -0.25f, -0.25f, -0.05f, 0.25f, 0.25f, 0.05f },
                new[] { -0.1f, -0.018f, 0.046f, 0.1f, 0.082f, 0.146f }
            };

        internal static readonly float[][] TableHanger =
            {
                new[] { -0.1f, -0.025f, -0.1f, 0.1f, 0.025f, 0.1f },
                new[] { -0.016f, -0.016f, 0.011f, 0.016f, 0.034f, 0.097f }
            };
    }
}
