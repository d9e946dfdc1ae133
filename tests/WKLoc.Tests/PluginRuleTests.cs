/*
 * Checks single rules of the plug-in one at a time: loading a translation folder, what a refresh
 * shows after scene changes, reloads and toggles, the conversion of legacy percent sizes, the
 * component tracking and the guard on input fields. The refresh test repeats the same command
 * sequence for every kind of text holder.
 */
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Apply;
using WKLoc.Loc;
using Xunit;
using static WKLoc.Tests.Game;

namespace WKLoc.Tests
{
    public class PluginRuleTests
    {
        [Fact]
        public void Loader_WarnsOfAMissingFolder_AndSkipsAFileThatFailsToParse()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wkloc-load-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "good.json"), "{'Exact':{'Yes':'Да'}}");
            File.WriteAllText(Path.Combine(dir, "broken.json"), "{'Exact':");
            // The log source writes to the console here, so output is captured in a StringWriter
            // and the previous writer is restored in finally.
            TextWriter previous = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Equal("Да", TranslationLoader.ReadAll(dir, new ManualLogSource("test"), true).Resolve("Yes"));
                // A missing folder gives an empty store and a warning, not an exception.
                Assert.Equal(0, TranslationLoader.ReadAll(dir + "-missing", new ManualLogSource("test"), true).ExactCount);
            }
            finally { Console.SetOut(previous); }
            Assert.Contains("Failed to load broken.json", log.ToString());
            Assert.Contains("Lang dir not found", log.ToString());
        }

        [Fact]
        public void Refresh_ShowsTheTextTheGameGaveLast()
        {
            Write("r4.json", "{'Exact':{'Options':'Настройки','Score: {0}':'Счёт: {0}'}}");
            foreach (string k in new[] { "tmp", "text", "scrawl", "tanim", "typewriter" })
            {
                // R4a is given two texts and must show the last, Paste, even across reloads and
                // while translations are off. R4b is set to empty and stays empty. R4c is changed
                // while translations are off and is translated when they come back on.
                string scene = Run($"{k} {k}R4a Start game", $"{k} {k}R4a Paste", $"{k} {k}R4b Start game", $"{k} {k}R4b", "scene 0");
                string reload = Run("key F7", "frame");
                string off = Run($"{k} {k}R4c Start game", "key F6", "frame", $"{k} {k}R4c Options", "key F7", "frame");
                string on = Run("key F6", "frame");
                Assert.StartsWith("\"Paste\"", Line(scene, k + "R4a"));
                Assert.StartsWith("\"\"", Line(scene, k + "R4b"));
                Assert.StartsWith("\"Paste\"", Line(reload, k + "R4a"));
                Assert.StartsWith("\"Paste\"", Line(off, k + "R4a"));
                Assert.StartsWith("\"Options\"", Line(off, k + "R4c"));
                Assert.StartsWith("\"Настройки\"", Line(on, k + "R4c"));
            }
            Run("key F6", "frame");
            string buy = Run("perk R4p Speed|Fast", "buy R4p");
            string score = Run("key F6", "frame", "settext R4s Score: {0}|12", "scene 0");
            Assert.StartsWith("\"PURCHASED\"", Line(buy, "Button"));
            Assert.StartsWith("\"Счёт: 12\"", Line(score, "R4s"));
        }

        [Fact]
        public void LegacyRichText_PercentSizesBecomeAbsolute()
        {
            var text = new GameObject("R1").AddComponent<Text>();
            text.fontSize = 20;
            // With a font size of 20, 150% gives 30, and 1% gives 0.2, which is expected to come
            // out as 1.
            Assert.Equal("<size=30>a</size><size=1>b</size>", TextPipeline.AdaptLegacyRichText(text, "<size=150%>a</size><size=1%>b</size>"));
        }

        [Fact]
        public void TouchedComponents_GivesEachLiveComponentOnce()
        {
            var kept = new GameObject("R2a").AddComponent<Text>();
            var gone = new GameObject("R2b").AddComponent<Text>();
            TouchedComponents.Track(kept);
            // Tracking the same component twice must still give one entry, and the destroyed one
            // is left out.
            TouchedComponents.Track(kept);
            TouchedComponents.Track(gone);
            UnityEngine.Object.Destroy(gone.gameObject);
            var live = TouchedComponents.Snapshot();
            Assert.Single(live, c => ReferenceEquals(c, kept));
            Assert.DoesNotContain(live, c => ReferenceEquals(c, gone));
        }

        [Fact]
        public void InputGuard_CoversOnlyTheFieldsOwnTexts()
        {
            var input = new GameObject("R3").AddComponent<InputField>();
            input.textComponent = new GameObject("R3Text").AddComponent<Text>();
            input.textComponent.transform.SetParent(input.transform);
            var label = new GameObject("R3Label").AddComponent<Text>();
            label.transform.SetParent(input.transform);
            // Only the field's textComponent counts, not another Text placed under the same field.
            Assert.True(TextGuards.IsInputChild(input.textComponent));
            Assert.False(TextGuards.IsInputChild(label));
        }
    }
}
