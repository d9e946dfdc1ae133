using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Apply;
using WKLoc.Loc;
using Xunit;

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
            TextWriter previous = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Equal("Да", TranslationLoader.ReadAll(dir, new ManualLogSource("test"), true).Resolve("Yes"));
                Assert.Equal(0, TranslationLoader.ReadAll(dir + "-missing", new ManualLogSource("test"), true).ExactCount);
            }
            finally { Console.SetOut(previous); }
            Assert.Contains("Failed to load broken.json", log.ToString());
            Assert.Contains("Lang dir not found", log.ToString());
        }

        [Fact]
        public void LegacyRichText_PercentSizesBecomeAbsolute()
        {
            var text = new GameObject("R1").AddComponent<Text>();
            text.fontSize = 20;
            Assert.Equal("<size=30>a</size><size=1>b</size>", TextPipeline.AdaptLegacyRichText(text, "<size=150%>a</size><size=1%>b</size>"));
        }

        [Fact]
        public void TouchedComponents_GivesEachLiveComponentOnce()
        {
            var kept = new GameObject("R2a").AddComponent<Text>();
            var gone = new GameObject("R2b").AddComponent<Text>();
            TouchedComponents.Track(kept);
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
            Assert.True(TextGuards.IsInputChild(input.textComponent));
            Assert.False(TextGuards.IsInputChild(label));
        }
    }
}
