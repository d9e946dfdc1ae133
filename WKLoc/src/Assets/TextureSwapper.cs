/*
 * Loads PNGs from the language's Texture folder, keyed by original asset name, and swaps them into
 * sprites, raw images and material texture slots that carry that name. Sprite replacements are
 * built per name and geometry into a variant cache. Each source sprite's answer is remembered in a
 * weak table stamped with a generation number that Reload increments. Reload refreshes textures in
 * place and sorts old variants into ones awaiting destruction and ones kept alive.
 * ReplaceAllInScene hands the first group to a retirement queue that TickCleanup drains, and
 * Shutdown destroys everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;
using WKLoc.Core;

namespace WKLoc.Assets
{
    /// <summary>
    /// Image replacement by <see cref="Texture2D"/> name (PNG filename = original asset name). Swaps
    /// sprites on Image and SpriteRenderer, textures on RawImage, and texture slots on renderer materials.
    /// </summary>
    public static class TextureSwapper
    {
        /// <summary>
        /// One Texture2D per original name; Reload refills these objects in place, so sprites and
        /// materials that reference them stay valid.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _textureMap
            = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by name plus rounded pivot, pixels-per-unit and border, so one PNG can back
        /// several sprites with different geometry.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _variantCache
            = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly RetirementQueue<Sprite> _retiredSprites
            = new RetirementQueue<Sprite>();
        /// <summary>
        /// Old variants whose texture is still mapped; they are queued for destruction only by
        /// ReplaceAllInScene, after its sweep.
        /// </summary>
        private static readonly List<Sprite> _pendingRetiredSprites = new List<Sprite>();
        /// <summary>
        /// Old variants whose texture left the map; they stay undestroyed and rejoin retirement if
        /// a PNG with that name returns in a later Reload.
        /// </summary>
        private static readonly List<Sprite> _retainedSprites = new List<Sprite>();
        /// <summary>
        /// Textures dropped from the map; they are held here rather than destroyed until Shutdown.
        /// </summary>
        private static readonly List<Texture2D> _retainedTextures = new List<Texture2D>();
        private static readonly Action<Sprite> _destroySprite = sprite =>
        {
            if (sprite != null)
                UnityEngine.Object.Destroy(sprite);
        };

        /// <summary>
        /// Cached answer for one source sprite; a null Result means "no replacement", and the entry
        /// is trusted only while Gen equals _lookupGeneration.
        /// </summary>
        private sealed class SpriteLookup
        {
            public int Gen;
            public Sprite Result;
        }

        private static readonly ConditionalWeakTable<Sprite, SpriteLookup> _spriteLookup =
            new ConditionalWeakTable<Sprite, SpriteLookup>();
        private static int _lookupGeneration;
        private static bool _shutdown;

        public static void Init(string langDir, ManualLogSource log)
        {
            string textureDir = Path.Combine(langDir, "Texture");
            if (!Directory.Exists(textureDir))
            {
                log.LogInfo("No Texture dir.");
                return;
            }
            foreach (string file in Directory.GetFiles(textureDir, "*.png"))
                LoadTextureFile(file, log);
            log.LogInfo($"Textures: {_textureMap.Count}.");
        }

        private static bool LoadTextureFile(string file, ManualLogSource log)
        {
            Texture2D candidate = null;
            try
            {
                // The filename is normalized to the original asset name; an empty result skips the
                // file.
                string origName = TextureNameNormalizer.GetOriginalName(Path.GetFileNameWithoutExtension(file));
                if (string.IsNullOrEmpty(origName))
                    return false;

                // The file is read before any texture is touched, so a missing or unreadable file
                // leaves the map as it was.
                byte[] data = File.ReadAllBytes(file);
                if (_textureMap.TryGetValue(origName, out Texture2D existing))
                {
                    // Loading into the existing object keeps the same Texture2D identity for
                    // everything already using it.
                    if (!ImageConversion.LoadImage(existing, data))
                        throw new InvalidDataException("Invalid PNG: " + file);
                    existing.name = origName; // LoadImage may not preserve the object name
                    return true;
                }

                // This 2x2 texture is only a placeholder; LoadImage resizes it to the PNG's
                // dimensions.
                candidate = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(candidate, data))
                    throw new InvalidDataException("Invalid PNG: " + file);
                candidate.name = origName;
                _textureMap[origName] = candidate;
                // Cleared once stored, so the catch below cannot destroy a texture the map now
                // owns; only an unstored candidate is destroyed on failure.
                candidate = null;
                return true;
            }
            catch (Exception e)
            {
                if (candidate != null)
                    UnityEngine.Object.Destroy(candidate);
                log.LogError("Texture " + file + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reload after external PNG edits. Lookup cache invalidated; sprite variants rebuilt on next use.
        /// Textures whose PNG is gone are removed from the map but kept alive.
        /// </summary>
        public static void Reload(string langDir, ManualLogSource log)
        {
            // Incrementing the generation voids every cached per-sprite answer at once, without
            // walking the weak table.
            _lookupGeneration++;
            // Current variants and those still waiting from an earlier reload are gathered here;
            // none is destroyed in this method.
            var retired = new List<Sprite>(_variantCache.Values);
            retired.AddRange(_pendingRetiredSprites);
            _pendingRetiredSprites.Clear();
            _variantCache.Clear();

            string textureDir = Path.Combine(langDir, "Texture");
            var refreshed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(textureDir))
            {
                foreach (string file in Directory.GetFiles(textureDir, "*.png"))
                {
                    string origName = TextureNameNormalizer.GetOriginalName(
                        Path.GetFileNameWithoutExtension(file));
                    // A name already mapped counts as refreshed even if its reload fails below, so
                    // a bad PNG edit keeps the previous image instead of dropping it.
                    if (_textureMap.ContainsKey(origName))
                        refreshed.Add(origName);
                    if (LoadTextureFile(file, log))
                        refreshed.Add(origName);
                }
            }

            // Names that were mapped but have no PNG now are removed from the map, and their
            // textures move to _retainedTextures.
            var removed = new List<string>();
            foreach (KeyValuePair<string, Texture2D> kv in _textureMap)
                if (!refreshed.Contains(kv.Key))
                    removed.Add(kv.Key);
            foreach (string key in removed)
            {
                _retainedTextures.Add(_textureMap[key]);
                _textureMap.Remove(key);
            }

            // Retained sprites whose name is mapped again rejoin the retired set; the loop runs
            // backwards so RemoveAt keeps indices valid.
            for (int i = _retainedSprites.Count - 1; i >= 0; i--)
            {
                if (_textureMap.ContainsKey(_retainedSprites[i].name))
                {
                    retired.Add(_retainedSprites[i]);
                    _retainedSprites.RemoveAt(i);
                }
            }

            // Example: a variant named "icon" goes to _pendingRetiredSprites if icon.png still
            // maps, and to _retainedSprites otherwise.
            foreach (Sprite sprite in retired)
            {
                if (_textureMap.ContainsKey(sprite.name))
                    _pendingRetiredSprites.Add(sprite);
                else
                    _retainedSprites.Add(sprite);
            }

            log.LogInfo($"Textures: {_textureMap.Count}.");
        }

        public static bool Has(string name)
        {
            // The name is looked up as given, case-insensitively, without normalization.
            return !string.IsNullOrEmpty(name) && _textureMap.ContainsKey(name);
        }

        public static void TickCleanup(int maxItems = 32)
        {
            // Passes the batch limit (default 32) and the destroy action to the retirement queue
            // on each call.
            _retiredSprites.Drain(maxItems, _destroySprite);
        }

        public static void Shutdown()
        {
            // The flag makes every call after the first a no-op.
            if (_shutdown)
                return;
            _shutdown = true;

            foreach (Sprite sprite in _variantCache.Values)
                _retiredSprites.Enqueue(sprite);
            _variantCache.Clear();
            foreach (Sprite sprite in _pendingRetiredSprites)
                _retiredSprites.Enqueue(sprite);
            _pendingRetiredSprites.Clear();
            foreach (Sprite sprite in _retainedSprites)
                _retiredSprites.Enqueue(sprite);
            _retainedSprites.Clear();
            // int.MaxValue lifts the batch limit, so every queued sprite is handed to the destroy
            // action in this call.
            _retiredSprites.Drain(int.MaxValue, _destroySprite);

            foreach (Texture2D tex in _textureMap.Values)
                if (tex != null)
                    UnityEngine.Object.Destroy(tex);
            _textureMap.Clear();
            foreach (Texture2D tex in _retainedTextures)
                if (tex != null)
                    UnityEngine.Object.Destroy(tex);
            _retainedTextures.Clear();
        }

        /// <summary>
        /// Copies the original texture's filter, wrap and aniso settings onto the replacement.
        /// </summary>
        private static void MatchSampling(Texture original, Texture2D replacement)
        {
            if (original == null || replacement == null) return;
            replacement.filterMode = original.filterMode;
            replacement.wrapMode = original.wrapMode;
            replacement.anisoLevel = original.anisoLevel;
        }

        /// <summary>
        /// The replacement Sprite for current, or null when its name has no PNG match.
        /// Results are cached per source sprite until the next reload.
        /// </summary>
        public static Sprite GetReplacementSprite(Sprite current)
        {
            if (current == null) return null;
            // A hit from the current generation is returned directly, including a cached null.
            if (_spriteLookup.TryGetValue(current, out SpriteLookup cached)
                && cached.Gen == _lookupGeneration)
                return cached.Result;

            Sprite result = BuildReplacementSprite(current);
            // ConditionalWeakTable.Add throws when the key already exists, so any stale entry is
            // removed first.
            _spriteLookup.Remove(current);
            _spriteLookup.Add(current, new SpriteLookup { Gen = _lookupGeneration, Result = result });
            return result;
        }

        private static Sprite BuildReplacementSprite(Sprite current)
        {
            string name = current.name;
            // Lookup uses the sprite's own name; a replacement is given that same name, so it
            // matches too.
            if (!_textureMap.TryGetValue(name, out Texture2D r))
                return null;

            // This changes the shared replacement texture itself, so the most recent source
            // sprite's filter, wrap and aniso settings apply to every user of that name.
            MatchSampling(current.texture, r);

            // Geometry: pivot normalized against the original rect, pixels-per-unit and border
            // scaled to the replacement texture's size.
            var (pivotX, pivotY) = SpriteGeometry.NormalizedPivot(current.pivot.x, current.pivot.y, current.rect.width, current.rect.height);
            float ppu = SpriteGeometry.MatchedPpu(current.pixelsPerUnit, current.rect.width, r.width);
            var (bL, bB, bR, bT) = SpriteGeometry.ScaleBorder(current.border.x, current.border.y, current.border.z, current.border.w, current.rect.width, current.rect.height, r.width, r.height);

            // Pivot, ppu and the scaled border depend on the source sprite, not only its name.
            string vKey = name + "|" + Math.Round(pivotX, 4) + "|" + Math.Round(pivotY, 4) + "|" + Math.Round(ppu, 3) + "|"
                + Math.Round(bL, 2) + "|" + Math.Round(bB, 2) + "|" + Math.Round(bR, 2) + "|" + Math.Round(bT, 2);
            // Example: "icon" with pivot (0.5, 0.5), ppu 100 and no border yields a key like
            // "icon|0.5|0.5|100|0|0|0|0".
            if (_variantCache.TryGetValue(vKey, out Sprite cached))
                return cached == current ? null : cached;

            // The rect spans the whole replacement texture, and extrude 0 with a FullRect mesh
            // keeps the quad at the texture's bounds.
            var rep = Sprite.Create(r, new Rect(0, 0, r.width, r.height),
                new Vector2(pivotX, pivotY), ppu, 0, SpriteMeshType.FullRect,
                new Vector4(bL, bB, bR, bT));
            rep.name = name;
            _variantCache[vKey] = rep;
            return rep;
        }

        /// <summary>The replacement Texture2D for current, or null when the name is unknown.</summary>
        public static Texture GetReplacementTexture(Texture current)
        {
            if (current == null)
                return null;
            // The r != current test skips a texture that already is the replacement.
            if (_textureMap.TryGetValue(current.name, out Texture2D r) && r != current)
            {
                MatchSampling(current, r);
                return r;
            }
            return null;
        }

        /// <summary>
        /// Heavy: every loaded renderer's material texture slots.
        /// </summary>
        public static void ReplaceMaterials()
        {
            if (_textureMap.Count == 0) return;

            // FindObjectsOfTypeAll also returns inactive renderers and renderer assets.
            var renderers = Resources.FindObjectsOfTypeAll<Renderer>();
            foreach (Renderer r in renderers)
                ReplaceRendererMaterials(r);
        }

        /// <summary>One renderer's materials (avoids a full sweep).</summary>
        public static void ReplaceRendererMaterials(Renderer r)
        {
            if (r == null || _textureMap.Count == 0) return;
            // Editing sharedMaterials changes the material assets themselves, so every renderer
            // sharing a material sees the swap.
            Material[] mats = r.sharedMaterials;
            if (mats == null) return;
            foreach (Material mat in mats)
            {
                if (mat == null) continue;
                // _MainTex is handled through mainTexture first, then each slot in
                // TextureSlots.Allowed is checked.
                if (mat.HasProperty("_MainTex") && mat.mainTexture != null)
                {
                    Texture replacement = GetReplacementTexture(mat.mainTexture);
                    if (replacement != null)
                        mat.mainTexture = replacement;
                }
                foreach (string slot in TextureSlots.Allowed)
                {
                    if (!mat.HasProperty(slot)) continue;
                    Texture tex = mat.GetTexture(slot);
                    if (tex == null) continue;
                    Texture replacement = GetReplacementTexture(tex);
                    if (replacement != null)
                        mat.SetTexture(slot, replacement);
                }
            }
        }

        public static void ReplaceImage(UnityEngine.UI.Image img)
        {
            // This method, ReplaceRawImage and ReplaceSpriteRenderer skip null targets and assign
            // only when a replacement exists.
            if (img == null || img.sprite == null) return;
            Sprite replacement = GetReplacementSprite(img.sprite);
            if (replacement != null)
                img.sprite = replacement;
        }

        public static void ReplaceRawImage(UnityEngine.UI.RawImage ri)
        {
            if (ri == null || ri.texture == null) return;
            Texture replacement = GetReplacementTexture(ri.texture);
            if (replacement != null)
                ri.texture = replacement;
        }

        public static void ReplaceSpriteRenderer(SpriteRenderer sr)
        {
            if (sr == null || sr.sprite == null) return;
            Sprite replacement = GetReplacementSprite(sr.sprite);
            if (replacement != null)
                sr.sprite = replacement;
        }

        /// <summary>Scene-wide sweep — not for every frame.</summary>
        public static void ReplaceAllInScene()
        {
            if (_textureMap.Count == 0) return;

            UnityEngine.UI.Image[] images = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>();
            foreach (UnityEngine.UI.Image img in images) ReplaceImage(img);

            UnityEngine.UI.RawImage[] rawImages = Resources.FindObjectsOfTypeAll<UnityEngine.UI.RawImage>();
            foreach (UnityEngine.UI.RawImage ri in rawImages) ReplaceRawImage(ri);

            SpriteRenderer[] sprites = Resources.FindObjectsOfTypeAll<SpriteRenderer>();
            foreach (SpriteRenderer sr in sprites) ReplaceSpriteRenderer(sr);

            ReplaceMaterials();
            // Old variants from Reload are queued for destruction only after this sweep has
            // pointed components at fresh variants.
            foreach (Sprite sprite in _pendingRetiredSprites)
                _retiredSprites.Enqueue(sprite);
            _pendingRetiredSprites.Clear();
        }
    }
}
