/*
 * Builds Sprite icons for buffs. LoadEmbeddedSprite finds a PNG among the assembly's embedded
 * resources and decodes it into a texture, returning null if nothing matches or decodes.
 * CreateSolidSprite fills a square texture with one color.
 */
using System;
using System.IO;
using UnityEngine;

namespace DorriZo.Modules
{
    internal static class Icons
    {
        // Loads the buff icon art embedded in the DLL, scanning by file name (so the
        // resource id's exact namespace/path doesn't need to be hard-coded).
        internal static Sprite LoadEmbeddedSprite(string fileName)
        {
            var assembly = typeof(Icons).Assembly;
            string[] names = assembly.GetManifestResourceNames();
            for (int index = 0; index < names.Length; index++)
            {
                // The match is a case-insensitive suffix test. The first matching resource that
                // decodes is used, so resources whose names end the same way can match one
                // another.
                if (!names[index].EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                    continue;
                using (Stream stream = assembly.GetManifestResourceStream(names[index]))
                {
                    if (stream == null)
                        continue;
                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the stream ends.
                    while (read < data.Length)
                    {
                        int count = stream.Read(data, read, data.Length - read);
                        if (count <= 0)
                            break;
                        read += count;
                    }
                    // The 2x2 size is only initial; LoadImage resizes the texture to the image's
                    // dimensions.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(texture, data))
                    {
                        // Pivot at the center, 100 pixels per world unit.
                        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                                                   new Vector2(0.5f, 0.5f), 100.0f);
                        sprite.name = fileName;
                        return sprite;
                    }
                }
            }
            return null;
        }

        // Single-color icon for buffs without their own art.
        internal static Sprite CreateSolidSprite(Color color, int size = 32)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // size * size pixels, for example 1024 at the default of 32.
            var pixels = new Color[size * size];
            for (int index = 0; index < pixels.Length; index++)
                pixels[index] = color;
            texture.SetPixels(pixels);
            // Apply uploads the pixels set above; without it the texture would not show them.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, size, size),
                                 new Vector2(0.5f, 0.5f), 100.0f);
        }
    }
}
