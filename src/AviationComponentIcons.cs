/*
 * Loads item icons from PNG files embedded in the assembly and decodes them with
 * ImageConversion.LoadImage, which is found through reflection. Get first asks
 * AviationComponentItems for a sprite it already holds. Otherwise it reads the resource stream in
 * full, decodes it into a texture and wraps that texture in a sprite. A missing resource, a failed
 * decode or any exception falls through to a flat 64x64 texture tinted by component kind. Either
 * way the sprite is named after the icon and passed to TrackSprite before it is returned.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The flat icons for the fuel tank and the engine. They are plain PNG files embedded in the dll - no
    /// asset bundle involved, so there is nothing that has to be fixed or packed by hand. To replace a
    /// placeholder, put a PNG with the same name under ValheimAviation/Icons and rebuild.
    /// </summary>
    internal static class AviationComponentIcons
    {
        internal const string ResourcePrefix = "ValheimAviation.Icons.";

        private static MethodInfo s_loadImage;

        /// <summary>
        /// Builds the manifest resource name, for example "Tank" gives
        /// "ValheimAviation.Icons.Tank.png".
        /// </summary>
        internal static string ResourceName(string icon)
        {
            return ResourcePrefix + icon + ".png";
        }

        /// <summary>
        /// Decodes a PNG into a texture. ImageConversion lives in a separate module, so it is reached through reflection.
        /// </summary>
        internal static bool LoadPng(Texture2D tex, byte[] bytes)
        {
            // The method lookup runs only until it succeeds and is then kept in the static field;
            // if the type or method cannot be found it throws, and Get catches that and uses the
            // placeholder.
            if (s_loadImage == null)
            {
                var conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                s_loadImage = conversion?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                if (s_loadImage == null)
                {
                    throw new InvalidOperationException("ImageConversion.LoadImage is not available");
                }
            }
            // LoadImage's bool result is returned as is; a successful decode replaces the
            // texture's size and pixels with the PNG's.
            return (bool)s_loadImage.Invoke(null, new object[] { tex, bytes });
        }

        internal static Sprite Get(string icon, AviationComponentKind kind)
        {
            if (AviationComponentItems.TryGetSprite(icon, out var cached))
            {
                return cached;
            }

            Sprite sprite = null;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName(icon)))
                {
                    if (s != null)
                    {
                        // The buffer is sized from the stream length, and the loop keeps reading
                        // because a single Read may return fewer bytes; if the stream ends early,
                        // the rest of the buffer stays zero.
                        byte[] bytes = new byte[s.Length];
                        int off = 0;
                        while (off < bytes.Length)
                        {
                            int n = s.Read(bytes, off, bytes.Length - off);
                            if (n <= 0)
                            {
                                break;
                            }
                            off += n;
                        }
                        // The 2x2 size is only a starting size, since a successful decode resizes
                        // the texture.
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            name = icon,
                            hideFlags = HideFlags.HideAndDontSave,
                            wrapMode = TextureWrapMode.Clamp,
                            filterMode = FilterMode.Bilinear,
                        };
                        if (LoadPng(tex, bytes))
                        {
                            // The rect covers the whole decoded texture, with a centred pivot and
                            // 100 pixels per unit.
                            sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                        }
                        else
                        {
                            // A failed decode frees the texture and leaves sprite null, so the
                            // placeholder path runs.
                            UnityEngine.Object.Destroy(tex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches the InvalidOperationException from LoadPng.
                Debug.LogWarning($"AVIATION_COMPONENTS: icon '{icon}' could not be loaded ({ex.Message}) - using a flat placeholder icon.");
            }

            if (sprite == null)
            {
                // This warning is logged whenever no sprite was made, including after a failed
                // decode or the exception above.
                Debug.LogWarning($"AVIATION_COMPONENTS: embedded icon '{ResourceName(icon)}' is missing - using a flat placeholder icon.");
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    name = icon + "_fallback",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                // Fuel tanks get a reddish brown, engines a grey, and every other kind a brown.
                Color color = kind == AviationComponentKind.FuelTank ? new Color(0.62f, 0.34f, 0.2f, 1f) : kind == AviationComponentKind.Engine ? new Color(0.3f, 0.31f, 0.33f, 1f) : new Color(0.52f, 0.34f, 0.17f, 1f);
                Color[] px = new Color[64 * 64];
                for (int i = 0; i < px.Length; i++)
                {
                    px[i] = color;
                }
                tex.SetPixels(px);
                // Apply uploads the filled pixels so that the sprite shows the colour.
                tex.Apply();
                sprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            }
            sprite.name = icon;
            AviationComponentItems.TrackSprite(icon, sprite);
            return sprite;
        }
    }
}
