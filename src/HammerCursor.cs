/*
 * Replaces the mouse cursor with the game's hammer sprite and restores the default cursor on
 * request. The sprite is rendered once into a 48-pixel readable texture.
 */
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>Uses Valheim's own hammer icon as the mouse cursor.</summary>
    internal static class HammerCursor
    {
        private static Texture2D texture;
        private static bool on;

        internal static void Set(bool want)
        {
            // Repeated calls with the same wish do nothing.
            if (want == on) return;
            on = want;
            if (want)
            {
                if (!texture) texture = Make(MenuGroups.Sprite("Hammer"), 48);
                // If no texture could be made, on falls back to false so a later call tries again.
                if (texture)
                    Cursor.SetCursor(texture, new Vector2(8, 8), CursorMode.Auto);
                else
                    on = false;
            }
            else
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        private static Texture2D Make(Sprite sprite, int size)
        {
            if (!sprite || !sprite.texture) return null;
            var src = sprite.textureRect;
            var tex = sprite.texture;
            var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                // Copies just the sprite's rectangle out of its atlas. For example, a 64×64 sprite
                // at (128,0) in a 512×512 atlas gives scale 0.125 and offset (0.25,0).
                Graphics.Blit(tex, rt,
                    new Vector2(src.width / tex.width, src.height / tex.height),
                    new Vector2(src.x / tex.width, src.y / tex.height));
                RenderTexture.active = rt;
                // HideAndDontSave keeps the copy out of the hierarchy and scene saves, so it lives
                // until the process drops it.
                var copy = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };
                copy.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                copy.Apply();
                return copy;
            }
            finally
            {
                // The previous active render target is restored and the temporary one released
                // even if the copy throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
