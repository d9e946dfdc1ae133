/*
 * Patches that put replacement images in place of the game's sprites and textures. The Image,
 * SpriteRenderer and RawImage setters and Resources.Load(string, Type) all pass their value
 * through FilterSprite or FilterTexture. These first dump the original asset when TextureCollector
 * is enabled, then return TextureSwapper's replacement when TextPipeline is enabled, and otherwise
 * return the value unchanged. The MaskableGraphic OnEnable postfix swaps images that were assigned
 * before they became active.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Assets;
using WKLoc.Collect;
using WKLoc.Core;

namespace WKLoc.Apply
{
    [HarmonyPatch]
    public static class HookTextures
    {
        // --- reactive: texture changed on an existing component -------------

        /// <summary>
        /// Runs every time a MaskableGraphic gets enabled (OnEnable). If the component being
        /// enabled is an Image or RawImage - swap its texture right here.
        /// New windows, notices after a menu - they all enable in the same frame as showing.
        /// </summary>
        [HarmonyPatch(typeof(MaskableGraphic), nameof(MaskableGraphic.OnEnable))]
        [HarmonyPostfix]
        public static void Graphic_Enable(MaskableGraphic __instance)
        {
            // Only the translation switch is checked here, so enabling a graphic never triggers a
            // dump.
            if (!TextPipeline.Enabled) return;
            try
            {
                // Only Image and RawImage are handled, and any other MaskableGraphic passes
                // through untouched.
                if (__instance is Image img) TextureSwapper.ReplaceImage(img);
                else if (__instance is RawImage raw) TextureSwapper.ReplaceRawImage(raw);
            }
            catch { }
        }

        // --- setters ----------------------------------------------------------

        public static Sprite FilterSprite(Sprite value)
        {
            // A null value is returned as is, so clearing a sprite stays cleared.
            if (value == null) return value;
            try
            {
                // The dump runs before the lookup and even while translation is off, so it always
                // records the game's own asset, never a replacement.
                if (TextureCollector.Enabled)
                    TextureCollector.DumpSprite(value);
                if (TextPipeline.Enabled)
                {
                    var rep = TextureSwapper.GetReplacementSprite(value);
                    // When no replacement exists, the original value falls through to the final
                    // return.
                    if (rep != null) return rep;
                }
            }
            catch (Exception ex) { Debug.LogError("[WKLoc] FilterSprite: " + ex.Message); }
            return value;
        }

        public static Texture FilterTexture(Texture value)
        {
            if (value == null) return value;
            try
            {
                if (TextureCollector.Enabled)
                    TextureCollector.DumpOne(value);
                if (TextPipeline.Enabled)
                {
                    var rep = TextureSwapper.GetReplacementTexture(value);
                    if (rep != null) return rep;
                }
            }
            catch (Exception ex) { Debug.LogError("[WKLoc] FilterTexture: " + ex.Message); }
            return value;
        }

        /// <summary>
        /// Prefixes rewrite the incoming value by ref, so the setter itself stores the replacement.
        /// </summary>
        [HarmonyPatch(typeof(Image), nameof(Image.sprite), MethodType.Setter)]
        [HarmonyPrefix]
        public static void Image_Set(ref Sprite value) { value = FilterSprite(value); }

        [HarmonyPatch(typeof(SpriteRenderer), nameof(SpriteRenderer.sprite), MethodType.Setter)]
        [HarmonyPrefix]
        public static void SR_Set(ref Sprite value) { value = FilterSprite(value); }

        [HarmonyPatch(typeof(RawImage), nameof(RawImage.texture), MethodType.Setter)]
        [HarmonyPrefix]
        public static void Raw_Set(ref Texture value) { value = FilterTexture(value); }

        // --- dynamic Resources.Load (generated sprites are requested this way) ------

        [HarmonyPatch(typeof(Resources), nameof(Resources.Load), new Type[] { typeof(string), typeof(Type) })]
        [HarmonyPostfix]
        public static void Load_Post(ref UnityEngine.Object __result)
        {
            // Sprite is tested before Texture, and __result is overwritten only when the filter
            // returned a different object.
            if (__result is Sprite s)
            {
                var rep = FilterSprite(s);
                if (rep != s) __result = rep;
            }
            else if (__result is Texture t)
            {
                var rep = FilterTexture(t);
                if (rep != t) __result = rep;
            }
        }
    }
}
