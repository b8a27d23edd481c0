// Stand-in for the Unity engine's image conversion module (not available here): LoadImage reads a PNG's header for
// its size and resizes the texture to it. The pixels are not decoded; the texture keeps cleared placeholder pixels.
namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>False, leaving the texture as it was, for bytes that are not a PNG with a valid header.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Signature (8), then the IHDR chunk: length (4), type (4), width (4), height (4), big-endian.
            if (tex == null || data == null || data.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            int width = BigEndian(data, 16);
            int height = BigEndian(data, 20);
            if (width <= 0 || height <= 0)
            {
                return false;
            }
            tex.Resize(width, height);
            return true;
        }

        private static int BigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }
}
