using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Assets;
using WKLoc.Core;

namespace WKLoc.Collect
{
    /// <summary>
    /// Texture dump (dev mode): saves textures that have no replacement yet, encoding on a
    /// background thread via <see cref="TextureDumpQueue"/>. Sprites, RawImages and renderer
    /// material slots are all dumpable.
    /// </summary>
    public static class TextureCollector
    {
        public static bool Enabled;
        /// <summary>Max side (px) for material-slot dumps; 0 = no limit.</summary>
        public static int MaxSize;

        private static string _dumpDir = "";
        /// <summary>
        /// Holds names already dumped or already replaced, compared case-insensitively; nothing
        /// here clears it, so each name is dumped at most once.
        /// </summary>
        private static readonly HashSet<string> _dumped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Init(string langDir)
        {
            _dumpDir = Path.Combine(langDir, "Texture_Dump");
        }

        /// <summary>Collect pass for a freshly loaded scene.</summary>
        public static void CollectScene()
        {
            if (!Enabled) return;
            try
            {
                // The folder must exist before queued PNG writes target it.
                Directory.CreateDirectory(_dumpDir);

                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
                // active scene objects.
                foreach (var image in Resources.FindObjectsOfTypeAll<Image>())
                    if (image.sprite != null) DumpSprite(image.sprite);
                foreach (var sprite in Resources.FindObjectsOfTypeAll<SpriteRenderer>())
                    if (sprite.sprite != null) DumpSprite(sprite.sprite);
                foreach (var raw in Resources.FindObjectsOfTypeAll<RawImage>())
                    if (raw.texture != null) DumpTexture(raw.texture, raw.texture.name, null);

                CollectMaterials();
            }
            catch (Exception e) { Debug.LogError("[WKLoc] Texture collect error: " + e.Message); }
        }

        /// <summary>Dump one sprite, subsprite rect included.</summary>
        public static void DumpSprite(Sprite sprite)
        {
            if (sprite.texture == null) return;
            DumpTexture(sprite.texture, sprite.name, sprite.textureRect);
        }

        /// <summary>Dump one texture whole.</summary>
        public static void DumpOne(Texture tex)
        {
            if (tex != null) DumpTexture(tex, tex.name, null);
        }

        /// <summary>Dump material slots of every scene renderer (mainTexture + whitelist slots).</summary>
        public static void CollectMaterials()
        {
            foreach (var r in Resources.FindObjectsOfTypeAll<Renderer>()) DumpRendererMaterials(r);
        }

        /// <summary>Dump material slots of one renderer (mainTexture + whitelist slots).</summary>
        public static void DumpRendererMaterials(Renderer r)
        {
            if (r == null) return;
            var mats = r.sharedMaterials;
            if (mats == null) return;
            foreach (var m in mats)
            {
                if (m == null) continue;
                if (m.HasProperty("_MainTex") && m.mainTexture != null) DumpSlot(m.mainTexture);
                foreach (var slot in TextureSlots.Allowed)
                {
                    if (!m.HasProperty(slot)) continue;
                    var tex = m.GetTexture(slot);
                    if (tex != null) DumpSlot(tex);
                }
            }
        }

        /// <summary>
        /// The MaxSize limit applies to material slots only. Rejected textures are not recorded,
        /// so the check runs again each time.
        /// </summary>
        private static void DumpSlot(Texture tex)
        {
            if (TextureSlots.ShouldDump(tex.width, tex.height, MaxSize)) DumpOne(tex);
        }

        private static void DumpTexture(Texture src, string rawName, Rect? region)
        {
            // Deduplication and the replacement lookup both use this normalized name, so
            // differently named copies map to one dump file.
            var name = TextureNameNormalizer.GetOriginalName(rawName);
            if (string.IsNullOrEmpty(name)) return;
            if (_dumped.Contains(name)) return;
            // Recorded so later encounters skip the swapper lookup.
            if (TextureSwapper.Has(name)) { _dumped.Add(name); return; } // already modded — nothing to dump

            try
            {
                var readable = MakeReadable(src, region);
                // The raw bytes and size are taken before Destroy, so the background encoder never
                // touches the Texture2D.
                var raw = readable.GetRawTextureData();
                var w = readable.width; var h = readable.height;
                UnityEngine.Object.Destroy(readable);
                TextureDumpQueue.Enqueue(raw, w, h, Path.Combine(_dumpDir, name + ".png"));
                // Recorded only after the enqueue succeeds, so a failed dump is attempted again on
                // the next encounter.
                _dumped.Add(name);
            }
            catch (Exception e) { Debug.LogError("[WKLoc] Dump " + name + ": " + e.Message); }
        }

        // Blit (decompresses DXT/ASTC/BCn) then ReadPixels the subsprite rect.
        private static Texture2D MakeReadable(Texture src, Rect? region)
        {
            // The region is in full-texture pixels. A 32×32 sprite at (64, 0) in a 256×256 atlas
            // reads just that block.
            var x = region.HasValue ? Mathf.RoundToInt(region.Value.x) : 0;
            var y = region.HasValue ? Mathf.RoundToInt(region.Value.y) : 0;
            var w = region.HasValue ? Mathf.RoundToInt(region.Value.width) : src.width;
            var h = region.HasValue ? Mathf.RoundToInt(region.Value.height) : src.height;

            // Full source size, so the region coordinates apply unchanged to the render target.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Restored in finally, so the active render target is the same afterwards even when
            // reading throws.
            var prev = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                // Full-size blit minimises format/sRGB round-trip loss for pixel-art.
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                // RGBA32 without mipmaps gives 4 bytes per pixel: a 32×32 region yields 4096 raw
                // bytes.
                tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(x, y, w, h), 0, 0);
                tex.Apply();
                return tex;
            }
            catch
            {
                // The partial texture is destroyed before rethrowing, and the caller's catch logs
                // the failure.
                if (tex != null) UnityEngine.Object.Destroy(tex);
                throw;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
