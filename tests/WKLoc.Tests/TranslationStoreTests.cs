/*
 * Tests TranslationStore directly, with no host involved. Store builds a store from JSON file
 * bodies added in order with the given scoping flag, and optionally collects its log lines. The
 * tests cover, in turn: level precedence, key canonicalisation, templates, regex and splitter
 * entries, font and size lookups, and versioned text matching.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using WKLoc.Core;
using Xunit;

namespace WKLoc.Tests
{
    public class TranslationStoreTests
    {
        private static TranslationStore Store(bool scoping, List<string> log, params string[] files)
        {
            // With no list the store gets a null log, otherwise each message is appended to the
            // list.
            var store = new TranslationStore(log: log == null ? null : (System.Action<string>)log.Add);
            foreach (string file in files) store.Add(JsonConvert.DeserializeObject<TranslationData>(file), scoping);
            return store;
        }

        [Fact]
        public void LevelEntriesWinInTheirLevel_AndLaterFilesReplaceEarlierOnes()
        {
            // Door also appears in the level-2 file, and the third file replaces Key. With scoping
            // off, the level file applies everywhere and, being later, wins for Door.
            string[] files = { "{'Exact':{'Door':'Дверь','Key':'Ключ'}}", "{'Levels':[2],'Exact':{'Door':'Ворота'}}", "{'Exact':{'Key':'Ключик'}}" };
            var store = Store(true, null, files);
            Assert.Equal(("Дверь", "Ключик"), (store.Resolve("Door"), store.Resolve("Key")));
            store.CurrentLevel = 2;
            Assert.Equal("Ворота", store.Resolve("Door"));
            Assert.Equal("Ворота", Store(false, null, files).Resolve("Door"));
        }

        [Fact]
        public void ExactKeysAreCanonical_AndEmptyValuesAreKnownButTranslateNothing()
        {
            // The key has a leading space, CR LF and a non-breaking space, and it still matches
            // "Two\nlines". The value's escaped \n becomes a real newline. The empty value makes
            // Pending known but untranslated.
            var store = Store(true, null, @"{'Exact':{' Two\r\nlines\u00a0':'Две\\nстроки','Pending':''}}");
            Assert.Equal("Две\nстроки", store.Resolve("Two\nlines"));
            Assert.Null(store.Resolve("Pending"));
            Assert.True(store.KnowsCanonical("Pending"));
            Assert.False(store.KnowsCanonical("Unknown"));
            Assert.Null(store.Resolve("Unknown"));
        }

        [Fact]
        public void TemplatesPutWhatTheyMatchAtTheSamePlaceholders()
        {
            // The placeholders are reordered in the translation, so Bob and 5 land where {1} and
            // {0} sit there.
            var store = Store(true, null, "{'Exact':{'{1} gave you {0} coins':'{1} дал вам {0} монет'}}");
            Assert.Equal("Bob дал вам 5 монет", store.Resolve("Bob gave you 5 coins"));
            Assert.Null(store.Resolve("Bob took 5 coins"));
        }

        [Fact]
        public void RegexMatchesWholeTextsOnly_AfterExactKeys_AndBadPatternsAreSkipped()
        {
            var log = new List<string>();
            // Exact keys win over the regex for "Floor 1". "Floor 3 up" is not a whole match. (?i)
            // makes the match case-insensitive. The invalid '([' pattern is skipped and logged,
            // which leaves two regexes.
            var store = Store(true, log, @"{'Exact':{'Floor 1':'Первый этаж'},'Regex':{'Floor (\\d+)':'Этаж $1','(?i)game over':'Конец игры','([':'x'}}");
            Assert.Equal("Этаж 3", store.Resolve("Floor 3"));
            Assert.Equal("Первый этаж", store.Resolve("Floor 1"));
            Assert.Null(store.Resolve("Floor 3 up"));
            Assert.Equal("Конец игры", store.Resolve("GAME OVER"));
            Assert.Equal(2, store.RegexCount);
            Assert.Contains(log, l => l.Contains("(["));
        }

        [Fact]
        public void SplitterResolvesEachGroup_KeepingUnknownGroups()
        {
            // Each group is resolved on its own. Shield has no entry, so it is kept as it is.
            var store = Store(true, null, @"{'Exact':{'Sword':'Меч'},'SplitterRegex':{'(.+) x(\\d+)':'$1 ×$2'}}");
            Assert.Equal("Меч ×3", store.Resolve("Sword x3"));
            Assert.Equal("Shield ×2", store.Resolve("Shield x2"));
        }

        [Fact]
        public void FontsComeFromTheStringOverride_ThenFromTheTranslatingFile()
        {
            // The per-string override beats the file's font, regex hits take the font of their
            // file, and an unknown text has no font.
            var store = Store(true, null, @"{'FileFontOverride':'file','Exact':{'Hello':'Привет'},'Regex':{'Lvl (\\d+)':'Ур $1'}}",
                "{'StringFontOverride':{'Hello':'string'}}");
            Assert.Equal("string", store.GetFont("Hello"));
            Assert.Equal("file", store.GetFont("Lvl 2"));
            Assert.Null(store.GetFont("Nope"));
        }

        [Fact]
        public void SizeDirectivesComeFromTheTranslation()
        {
            // A percent size gives no absolute size. The auto-size answers fit a rule that the
            // translation is longer than its key: Вперёд has 6 letters against 2, while Стоп has 4
            // against 4.
            var store = Store(true, null, "{'Exact':{'Hi':'<size=40>Привет</size>','Big':'<size=150%>Б</size>','Go':'<b>Вперёд</b>','Stop':'<b>Стоп</b>'}}");
            Assert.Equal(40f, store.GetTextSize("Hi"));
            Assert.Null(store.GetTextSize("Big"));
            Assert.True(store.RequiresAutoSize("Go"));
            Assert.False(store.RequiresAutoSize("Stop"));
            Assert.False(store.RequiresAutoSize("Unknown"));
        }

        [Fact]
        public void AssignedTextMatchesOnlyInItsGeneration_ByTextOrCanonicalKey()
        {
            var value = new VersionedTextValue();
            // The value is stored for generation 3. A CR LF variant still matches through its
            // canonical key, but any other generation or text does not.
            value.Set("A\nB", TextNormalizer.CanonicalKey("A\nB"), 3);
            Assert.True(value.Matches("A\r\nB", 3));
            Assert.False(value.Matches("A\nB", 4));
            Assert.False(value.Matches("C", 3));
        }
    }
}
