/*
 * Loads the embedded inventory icon once and caches the sprite. Failures are not cached, so a
 * later call tries again.
 */
using System.IO;
using UnityEngine;

namespace UniversalWand.Visuals;

internal static class WandIconLoader
{
    private const string ResourceName = "UniversalWand.Resources.wand_icon.png";
    private static Sprite _cached;
    internal static Sprite LoadEmbeddedIcon()
    {
        if (_cached != null) return _cached;
        using (var s = typeof(WandIconLoader).Assembly.GetManifestResourceStream(ResourceName))
        {
            if (s == null) return null;
            var bytes = new byte[s.Length];
            var offset = 0;
            // Stream.Read may return fewer bytes than requested, so this loops until the buffer is
            // full; a read of zero before that gives up with null.
            while (offset < bytes.Length)
            {
                var read = s.Read(bytes, offset, bytes.Length - offset);
                if (read <= 0) return null;
                offset += read;
            }
            // LoadImage replaces the 2x2 placeholder size with the image's real width and height.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false)
            {
                name = "UniversalWandInventoryIcon",
                hideFlags = HideFlags.HideAndDontSave
            };
            if (!ImageConversion.LoadImage(texture, bytes, false))
            {
                Object.Destroy(texture);
                return null;
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            // The sprite covers the whole texture, with its pivot at the centre and 100 pixels per
            // unit.
            _cached = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
            _cached.name = "UniversalWandInventoryIcon";
            return _cached;
        }
    }
}
