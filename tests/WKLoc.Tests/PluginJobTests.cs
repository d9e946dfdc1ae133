/*
 * Drives the localisation plug-in end to end, one job per test. Each test writes translation or
 * rule files with Write, sends host commands through Run, and checks the output line that Line
 * picks out for one named object. Object names carry a per-test prefix such as J2a so lines from
 * different tests cannot be confused. The key F6 and key F7 commands, each followed by a frame,
 * toggle and reload the translations. A test that changes a setting or a static limit restores it
 * in finally, so later tests start from the defaults.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Apply;
using WKLoc.Collect;
using WKLoc.Core;
using Xunit;
using static WKLoc.Tests.Game;

namespace WKLoc.Tests
{
    /// <summary>One test a job of the plug-in, driven through the host as the game drives it.</summary>
    public class PluginJobTests
    {
        [Fact]
        public void Start_LoadsTranslationsSkippingBadFilesAndLogsScenes()
        {
            Assert.Contains("Failed to load bad.json", StartLog);
            Assert.Contains("Loaded 1 exact, 0 regex", StartLog);
            Assert.Contains("  1: Level1", StartLog);
            Assert.Contains("WKLoc loaded", StartLog);
            Assert.StartsWith("\"Начать игру\"", Line(Run("tmp J1 Start game"), "J1"));
        }

        [Fact]
        public void GameText_IsTranslatedByEachKindOfEntry()
        {
            // There is one entry of each kind. The template puts 5 and 10 from "Ammo: 5/10" into
            // its own {0} and {1}. The regex turns "Floor 7" into "Этаж 7". The splitter cuts
            // "Open door - Floor 2" into two groups and resolves each one, the first by exact key
            // and the second by regex, then joins them with an em dash.
            Write("j2.json", @"{'Exact':{'Open door':'Открыть дверь','Ammo: {0}/{1}':'Патроны: {0} из {1}'},
                'Regex':{'Floor (\\d+)':'Этаж $1'},'SplitterRegex':{'(.+) - (.+)':'$1 — $2'}}");
            string o = Run("tmp J2a Open door", "text J2b Ammo: 5/10", "tmp J2c Floor 7", "tmp J2d Open door - Floor 2",
                "settext J2e Ammo: {0}/{1}|3|9", "tmp J2f Not known", "console J2g Open door", "spawn tmp J2h Open door");
            Assert.StartsWith("\"Открыть дверь\"", Line(o, "J2a"));
            Assert.StartsWith("\"Патроны: 5 из 10\"", Line(o, "J2b"));
            Assert.StartsWith("\"Этаж 7\"", Line(o, "J2c"));
            Assert.StartsWith("\"Открыть дверь — Этаж 2\"", Line(o, "J2d"));
            Assert.StartsWith("\"Патроны: 3 из 9\"", Line(o, "J2e"));
            Assert.StartsWith("\"Not known\"", Line(o, "J2f"));
            Assert.StartsWith("\"Open door\"", Line(o, "J2g"));
            Assert.Contains("HIT 'J2a'", o);
            Assert.Contains("NO-MATCH 'J2f'", o);
            Assert.StartsWith("\"Открыть дверь\"", Line(o, "J2h"));
        }

        [Fact]
        public void InputFields_AreTranslatedWithRichText()
        {
            Write("j3.json", "{'Exact':{'Player name':'Имя игрока'}}");
            var input = new GameObject("J3a").AddComponent<InputField>();
            input.textComponent = new GameObject("J3aText").AddComponent<Text>();
            input.textComponent.supportRichText = false;
            input.text = "Player name";
            Assert.Equal("Имя игрока", input.text);
            Assert.True(input.textComponent.supportRichText);
            Assert.StartsWith("\"Имя игрока\"", Line(Run("tmpinput J3b Player name"), "J3b"));
        }

        [Fact]
        public void LevelFiles_ApplyOnlyInTheirScenes_UnlessScopingIsOff()
        {
            Write("j4.json", "{'Levels':[1],'Exact':{'Basement key':'Ключ от подвала'}}");
            // Before the scene change this level-1 file does not apply. Loading scene 1 applies it
            // to the existing text, and going back to scene 0 restores the original.
            Assert.StartsWith("\"Basement key\"", Line(Run("tmp J4 Basement key"), "J4"));
            Assert.StartsWith("\"Ключ от подвала\"", Line(Run("scene 1"), "J4"));
            Assert.StartsWith("\"Basement key\"", Line(Run("scene 0"), "J4"));
            // With scoping off, an F7 reload makes the level file apply in every scene. The
            // finally block turns scoping on and reloads again so later tests see the normal
            // rules.
            WkLocPlugin.Cfg.EnableTranslationScoping.Value = false;
            try { Assert.StartsWith("\"Ключ от подвала\"", Line(Run("key F7", "frame"), "J4")); }
            finally { WkLocPlugin.Cfg.EnableTranslationScoping.Value = true; Run("key F7", "frame"); }
        }

        [Fact]
        public void Fonts_ComeFromTheBundleAndTheFileOverrides()
        {
            Write("j5.json", "{'FileFontOverride':'alt','Exact':{'Credits':'Титры'}}");
            Write("j5b.json", "{'Exact':{'Quit':'Выход','Options':'Настройки'},'StringFontOverride':{'Quit':'alt'}}");
            string o = Run("tmp J5a Credits", "tmp J5b Quit", "tmp J5c Options", "text J5d Options", "text J5e Credits");
            Assert.Contains("font=alt", Line(o, "J5a"));
            Assert.Contains("font=alt", Line(o, "J5b"));
            Assert.Contains("font=main ", Line(o, "J5c"));
            Assert.Contains("font=main-legacy", Line(o, "J5d"));
            Assert.Contains("font=alt", Line(o, "J5e"));
            Assert.Contains(TMP_Settings.fallbackFontAssets, f => f.name == "main");
        }

        [Fact]
        public void SizeDirectives_SetAnExplicitSizeOrAutoSize()
        {
            Write("j6.json", "{'Exact':{'Big title':'<size=50>Большой</size>','Go':'Вперёд'}}");
            // An explicit size tag sets size 50 and turns auto-size off. Plain translations keep
            // their size with an auto-size range: 14.4-36 for TMP and 6-14 for legacy. These
            // numbers fit a lower bound of 40% of the size, where 36 gives 14.4 and 14 gives 5.6,
            // which a whole-number legacy size rounds to 6.
            string o = Run("tmp J6a Big title", "tmp J6b Go", "text J6c Go");
            Assert.Contains("size=50 auto=off", Line(o, "J6a"));
            Assert.Contains("size=36 auto=14.4-36", Line(o, "J6b"));
            Assert.Contains("size=14 auto=6-14", Line(o, "J6c"));
        }

        [Fact]
        public void LayoutRules_ScaleAndAlignByNameAndPath()
        {
            Write("interface_resizer.json", "{'J7Path':'ChangeFontSizeByPercentage(2); TMP_Alignment(BottomRight)'}");
            // J7Caption and J7CaptionL get a rule that is not in this file: their sizes halve, 36
            // to 18 and 14 to 7, and the text is centred. The written rule doubles J7Path from 36
            // to 72 and aligns it BottomRight. J7Path2, whose name only starts with the key, keeps
            // 14 and UpperLeft.
            string o = Run("tmp J7Caption Hi", "text J7CaptionL Hi", "tmp J7Path Hi", "text J7Path2 Hi");
            Assert.Contains("size=18 auto=off align=Center", Line(o, "J7Caption"));
            Assert.Contains("size=7 auto=off align=MiddleCenter", Line(o, "J7CaptionL"));
            Assert.Contains("size=72 auto=off align=BottomRight", Line(o, "J7Path"));
            Assert.Contains("size=14 auto=off align=UpperLeft", Line(o, "J7Path2"));
        }

        [Fact]
        public void ThirdPartyText_IsTranslatedBeforeItIsParsed()
        {
            Write("j8.json", "{'Exact':{'the end':'конец','Run!':'Беги!'},'StringFontOverride':{'Run!':'alt'}}");
            // "The End" is expected to match the key 'the end'. Text that is already Russian
            // passes through unchanged. J8e is set twice, and its second, unknown text gets the
            // main font.
            string o = Run("scrawl J8a The End", "typewriter J8b Run!", "tanim J8c Run!", "tanim J8d Привет", "tanim J8e Run!", "tanim J8e Not in the files", "scrawl J8f x", "text J8f Run!");
            string off = Run("key F6", "frame");
            string on = Run("key F6", "frame");
            Assert.StartsWith("\"конец\" font=none", Line(o, "J8a"));
            Assert.StartsWith("\"Беги!\" font=alt", Line(o, "J8b"));
            Assert.StartsWith("\"Беги!\" font=alt", Line(o, "J8c"));
            Assert.StartsWith("\"Привет\"", Line(o, "J8d"));
            Assert.StartsWith("\"Not in the files\" font=main ", Line(o, "J8e"));
            // A legacy text with a scrawl keeps its hand-drawn font, also when it is reapplied.
            Assert.Contains("font=none", Line(o, "J8f"));
            Assert.Contains("font=none", Line(on, "J8f"));
            Assert.StartsWith("\"Run!\"", Line(off, "J8b"));
            Assert.StartsWith("\"Not in the files\"", Line(off, "J8e"));
        }

        [Fact]
        public void GameScreens_ShowTranslatedTexts()
        {
            Write("j9.json", @"{'Exact':{'Escape':'Побег','Find the exit':'Найдите выход','OBJECTIVES:':'ЗАДАЧИ:','Open':'Открыть',
                'Delete':'Удалить','notes.txt':'заметки.txt','Speed boost':'Ускорение','BUY':'КУПИТЬ','PURCHASED':'КУПЛЕНО',
                'Laboratory':'Лаборатория','LOCKED':'ЗАКРЫТО'}}");
            // The objective's title and description come back as one text joined by a newline,
            // each part translated.
            Assert.StartsWith("\"Побег\\nНайдите выход\"", Line(Run("objective Escape|Find the exit"), "Objective0"));
            Assert.StartsWith("\"ЗАДАЧИ:\"", Line(Run("objectives OBJECTIVES:"), "Title"));
            // The menu options are checked after two frames. The file entry's backplate is
            // expected at width 130 once its name has been translated.
            string o = Run("menu Open|Delete", "frame 2", "osfile J9f notes.txt");
            Assert.StartsWith("\"Открыть\"", Line(o, "Option0"));
            Assert.StartsWith("\"Удалить\"", Line(o, "Option1"));
            Assert.StartsWith("\"заметки.txt\"", Line(o, "Name"));
            Assert.Equal("backplate width=130", Line(o, "J9f"));
            Assert.StartsWith("\"Ускорение\"", Line(Run("perk J9p Speed boost|Run faster"), "Title"));
            Assert.StartsWith("\"КУПЛЕНО\"", Line(Run("buy J9p"), "Button"));
            Assert.StartsWith("\"Лаборатория\"", Line(Run("facility J9q Laboratory|Science"), "Title"));
            Assert.StartsWith("\"ЗАКРЫТО\"", Line(Run("lock J9q"), "Lock"));
        }

        [Fact]
        public void Textures_AreReplacedWithMatchedGeometry()
        {
            // The replacement is 64x64 and stored under the name crate plus a bracketed part. The
            // F7 reload picks it up before any object uses the texture.
            File.WriteAllBytes(Path.Combine(LangDir, "Texture", "crate-[ab12-cd34].png"), Png(64, 64));
            Run("key F7", "frame");
            string o = Run("image J10a crate 32x32", "sprite J10b crate 32x32", "raw J10c crate 32x32", "load UI/crate crate 32x32", "mesh J10d crate 32x32", "frame 200");
            foreach (string name in new[] { "J10a", "J10b", "J10c", "UI/crate", "J10d" }) Assert.Equal("crate 64x64", Line(o, name));
            Sprite sprite = Resources.FindObjectsOfTypeAll<Image>().Single(i => i.name == "J10a").sprite;
            // The rebuilt sprite is expected to have 200 pixels per unit and its pivot at (32,
            // 32), the centre of the 64-pixel image.
            Assert.Equal((200f, 32f, 32f), (sprite.pixelsPerUnit, sprite.pivot.x, sprite.pivot.y));

            TextPipeline.Enabled = false;
            Run("image J10e crate 32x32");
            TextPipeline.Enabled = true;
            Assert.Equal("crate 64x64", Line(Run("scene 0"), "J10e"));
        }

        [Fact]
        public void TextCollection_AddsUntranslatedStringsWithoutOverwriting()
        {
            string auto = Path.Combine(LangDir, "_AutoGenerated.json");
            Write("_AutoGenerated.json", "{'Exact':{'Kept line':'Сохранено'}}");
            // The scene change comes before the file is read back. Untranslated text is added with
            // an empty value, an existing value is not overwritten, and a clock-like text such as
            // 12:30 is never collected.
            Run("tmp J11a Never seen text", "tmp J11b Kept line", "tmp J11c 12:30", "scene 0");
            var data = JsonConvert.DeserializeObject<TranslationData>(File.ReadAllText(auto));
            Assert.Equal("", data.Exact["Never seen text"]);
            Assert.Equal("Сохранено", data.Exact["Kept line"]);
            Assert.False(data.Exact.ContainsKey("12:30"));
        }

        [Fact]
        public void TextureDump_WritesRealPixels_AlsoFromTheRendererScan()
        {
            string dump = Path.Combine(LangDir, "Texture_Dump");
            // With a limit of 8 pixels, the 16x16 sprite is still dumped but the 16x8 mesh texture
            // is not. The finally block resets the limit to 0.
            TextureCollector.MaxSize = 8;
            try { Run("image J12a dumpme 4x2", "image J12c bigsprite 16x16", "mesh J12b meshdump 8x8", "mesh J12d bigmesh 16x8", "frame 200"); }
            finally { TextureCollector.MaxSize = 0; }
            WaitFor(Path.Combine(dump, "meshdump.png"));
            var (w, h, pixels) = ReadPng(File.ReadAllBytes(Path.Combine(dump, "dumpme.png")));
            // The host's pattern, bottom row first; the PNG holds the top row first.
            byte[] pattern = Enumerable.Range(0, 32).Select(i => (byte)(i % 4 == 3 ? 255 : i * 7)).ToArray();
            Assert.Equal((4, 2), (w, h));
            Assert.Equal(pattern.Skip(16).Concat(pattern.Take(16)), pixels);
            Assert.True(File.Exists(Path.Combine(dump, "bigsprite.png")));
            Assert.False(File.Exists(Path.Combine(dump, "bigmesh.png")));
        }

        [Fact]
        public void Hotkeys_ToggleAndReload()
        {
            Assert.StartsWith("\"Начать игру\"", Line(Run("tmp J13 Start game"), "J13"));
            Assert.StartsWith("\"Start game\"", Line(Run("key F6", "frame"), "J13"));
            Assert.StartsWith("\"Начать игру\"", Line(Run("key F6", "frame"), "J13"));
            Run("tmp J13b Continue");
            // The new file is picked up by F7 and applied to text that was shown before it
            // existed.
            File.WriteAllText(Path.Combine(LangDir, "j13.json"), "{'Exact':{'Continue':'Продолжить'}}");
            Assert.StartsWith("\"Продолжить\"", Line(Run("key F7", "frame"), "J13b"));
        }

        [Fact]
        public void AutoReload_FollowsTranslationFiles_NotTheOwnWrites()
        {
            // The 700 ms sleeps give the file watcher time. Only the external write of j14.json
            // must trigger a reload.
            Run("tmp J14 Close", "sleep 700", "frame");
            File.WriteAllText(Path.Combine(LangDir, "j14.json"), "{'Exact':{'Close':'Закрыть'}}");
            string o = Run("sleep 700", "frame");
            Assert.Contains("auto-reloading", o);
            Assert.StartsWith("\"Закрыть\"", Line(o, "J14"));

            // Collected text and a texture dump written by the plug-in itself must not start an
            // auto-reload.
            Run("tmp J14b Collected while watching", "image J14c watchdump 2x2", "scene 0");
            WaitFor(Path.Combine(LangDir, "Texture_Dump", "watchdump.png"));
            Assert.DoesNotContain("auto-reloading", Run("sleep 700", "frame"));
        }

        [Fact]
        public void Quit_FlushesCollectedTextAndPendingDumps()
        {
            // A separate host process runs on a fresh game folder with both kinds of collection
            // on. Closing its input ends the commands after quit, and the files are checked only
            // once it has exited.
            string dir = NewGameDir("[Collection]\nEnableTextCollection = true\nEnableTextureCollection = true\n");
            string lang = Path.Combine(dir, "BepInEx", "plugins", "WKLoc", "Translation", "ru");
            var host = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(System.AppContext.BaseDirectory, "GameHost.dll"), dir })
            { RedirectStandardInput = true, RedirectStandardOutput = true });
            host.StandardInput.Write("tmp Q Text left at quit\nimage QI quitdump 4x4\nquit\n");
            host.StandardInput.Close();
            host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Assert.Contains("Text left at quit", File.ReadAllText(Path.Combine(lang, "_AutoGenerated.json")));
            Assert.True(File.Exists(Path.Combine(lang, "Texture_Dump", "quitdump.png")));
        }
    }
}
