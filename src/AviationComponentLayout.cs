/*
 * Provides 3x3 rotation math on plain float arrays: Euler angles in degrees to a matrix composed
 * as Y·X·Z and back, quaternion to matrix, matrix products, transposes, and rotated box extents.
 * StandOffset combines these with the stand's attach rotation from AviationStandGeometry. It
 * expresses the desired stand-space rotation relative to the attach frame, computes the offset
 * that rests the rotated box on the table or holds it off the wall, and returns that offset in
 * attach-local coordinates.
 */
using System;

namespace ValheimAviation
{
    // Layout geometry for the display transform of a component on an item stand.
    internal static class AviationComponentLayout
    {
        // Half extents of a box after rotating it by the given Euler angles.
        internal static float[] RotatedHalfExtents(float hx, float hy, float hz, float[] eulerDeg)
        {
            var m = Matrix(eulerDeg);
            var result = new float[3];
            for (int row = 0; row < 3; row++)
            {
                // Absolute matrix entries give the half size of the axis-aligned box around the
                // rotated box. For example, turning half extents (1, 2, 3) by 90° about Y gives
                // about (3, 2, 1).
                result[row] = Math.Abs(m[row, 0]) * hx + Math.Abs(m[row, 1]) * hy + Math.Abs(m[row, 2]) * hz;
            }
            return result;
        }

        internal static float[] Rotate(float[] v, float[] eulerDeg)
        {
            return Apply(Matrix(eulerDeg), v);
        }

        /// <summary>
        /// Treats v as a column vector and returns m·v in a new array.
        /// </summary>
        internal static float[] Apply(float[,] m, float[] v)
        {
            var result = new float[3];
            for (int row = 0; row < 3; row++)
            {
                result[row] = m[row, 0] * v[0] + m[row, 1] * v[1] + m[row, 2] * v[2];
            }
            return result;
        }

        /// <summary>
        /// Returns a·b. Order matters, because Mul(a, b) applies b first when the result is used
        /// with Apply.
        /// </summary>
        internal static float[,] Mul(float[,] a, float[,] b)
        {
            var product = new float[3, 3];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    for (int k = 0; k < 3; k++)
                        product[row, col] += a[row, k] * b[k, col];
            return product;
        }

        /// <summary>
        /// For a pure rotation matrix the transpose is its inverse, which is how StandOffset undoes
        /// the attach rotation.
        /// </summary>
        internal static float[,] Transpose(float[,] m)
        {
            var transposed = new float[3, 3];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    transposed[row, col] = m[col, row];
            return transposed;
        }

        // Quaternion (x, y, z, w) to a rotation matrix; the quaternion is normalised first.
        internal static float[,] FromQuaternion(float[] q)
        {
            double x = q[0];
            double y = q[1];
            double z = q[2];
            double w = q[3];
            // Normalising keeps the matrix a pure rotation even for a quaternion that is not unit
            // length. For example, (0, 0, 0, 2) still gives the identity.
            double length = Math.Sqrt(x * x + y * y + z * z + w * w);
            x /= length;
            y /= length;
            z /= length;
            w /= length;
            return new float[,]
            {
                { (float)(1d - 2d * (y * y + z * z)), (float)(2d * (x * y - z * w)), (float)(2d * (x * z + y * w)) },
                { (float)(2d * (x * y + z * w)), (float)(1d - 2d * (x * x + z * z)), (float)(2d * (y * z - x * w)) },
                { (float)(2d * (x * z - y * w)), (float)(2d * (y * z + x * w)), (float)(1d - 2d * (x * x + y * y)) }
            };
        }

        // Euler angles in degrees to a rotation matrix, composed as Y * X * Z.
        internal static float[,] Matrix(float[] euler)
        {
            double ax = euler[0] * Math.PI / 180d;
            double ay = euler[1] * Math.PI / 180d;
            double az = euler[2] * Math.PI / 180d;

            var rotX = new double[,]
            {
                { 1d, 0d, 0d },
                { 0d, Math.Cos(ax), -Math.Sin(ax) },
                { 0d, Math.Sin(ax), Math.Cos(ax) }
            };
            var rotY = new double[,]
            {
                { Math.Cos(ay), 0d, Math.Sin(ay) },
                { 0d, 1d, 0d },
                { -Math.Sin(ay), 0d, Math.Cos(ay) }
            };
            var rotZ = new double[,]
            {
                { Math.Cos(az), -Math.Sin(az), 0d },
                { Math.Sin(az), Math.Cos(az), 0d },
                { 0d, 0d, 1d }
            };

            // X·Z is formed first and then Y·(X·Z). Applied to a vector, this rotates about Z
            // first, then X, then Y, and ToEuler assumes exactly this order.
            var xz = new double[3, 3];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    for (int k = 0; k < 3; k++)
                        xz[row, col] += rotX[row, k] * rotZ[k, col];

            var yxz = new double[3, 3];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    for (int k = 0; k < 3; k++)
                        yxz[row, col] += rotY[row, k] * xz[k, col];

            var result = new float[3, 3];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    result[row, col] = (float)yxz[row, col];
            return result;
        }

        // Rotation matrix back to Euler angles in degrees, matching Matrix.
        internal static float[] ToEuler(float[,] m)
        {
            // In Y·X·Z, m[1,2] equals -sin(ax). Clamping keeps Asin defined when float rounding
            // pushes the value slightly past ±1.
            double sinX = Math.Max(-1d, Math.Min(1d, -(double)m[1, 2]));
            double ax = Math.Asin(sinX);
            double ay, az;
            // Near ±90° about X the Y and Z angles cannot be told apart. Z is then fixed at 0 and
            // the whole turn is read into Y.
            if (Math.Abs(sinX) < 0.999999)
            {
                ay = Math.Atan2(m[0, 2], m[2, 2]);
                az = Math.Atan2(m[1, 0], m[1, 1]);
            }
            else
            {
                az = 0d;
                ay = Math.Atan2(-(double)m[2, 0], m[0, 0]);
            }
            return new[]
            {
                (float)(ax * 180d / Math.PI),
                (float)(ay * 180d / Math.PI),
                (float)(az * 180d / Math.PI)
            };
        }

        // Local offset and Euler rotation relative to the stand's attach point that
        // show a component at the desired rotation, resting on the table surface or
        // standing off the wall.
        internal static (float[], float[]) StandOffset(bool wall, float[] halfExtents, float[] desiredStandEuler, float wallClearance = 0f)
        {
            var inverseAttach = Transpose(AviationStandGeometry.AttachMatrix(wall));
            // Because local = inverse(attach)·desired, the attach rotation times the local
            // rotation reproduces the desired stand-space rotation.
            var localEuler = ToEuler(Mul(inverseAttach, Matrix(desiredStandEuler)));
            // The extents use the desired stand-space rotation, so they are measured along the
            // stand's own axes.
            var extents = RotatedHalfExtents(halfExtents[0], halfExtents[1], halfExtents[2], desiredStandEuler);
            // On a wall the box moves out along stand z by its half depth plus clearance. On a
            // table it rises by TableSurfaceY plus its half height.
            var offset = wall
                ? new[] { 0f, 0f, extents[2] + wallClearance }
                : new[] { 0f, AviationStandGeometry.TableSurfaceY + extents[1], 0f };
            // The offset is computed in stand space and rotated into the attach frame, because the
            // caller applies it relative to the attach point.
            return (Apply(inverseAttach, offset), localEuler);
        }
    }
}
