using System.IO;
using Xunit;

namespace QuavaVex.Tests
{
    // Spell check: SpellingUtil opens the npm dictionaries that the build copies under Resources\ (SpellingUtil
    // itself reads the cobrand from PrefCache, which needs WPF, so the same files are opened here as it opens them).
    public class SpellingDictionaryTests
    {
        private static NHunspell.Hunspell Open(string aff, string dic)
        {
            string dir = Path.Combine(Path.GetDirectoryName(typeof(SpellingDictionaryTests).Assembly.Location), "Resources");
            return new NHunspell.Hunspell(Path.Combine(dir, aff), Path.Combine(dir, dic));
        }

        [Fact]
        public void CopiedDictionaries_AcceptOrdinaryWordsAndFlagMisspellings()
        {
            var enUs = Open("en_us.aff", "en_us.dic");
            foreach (var word in new[] { "review", "project", "budget", "Tuesday", "regards" })
            {
                Assert.True(enUs.Spell(word), word);
            }
            Assert.False(enUs.Spell("recieve"));
            Assert.Contains("receive", enUs.Suggest("recieve"));

            var enGb = Open("en-gb/en_gb.aff", "en-gb/en_gb.dic");
            Assert.True(enGb.Spell("colour"));
            Assert.False(enUs.Spell("colour"));

            // The German files are UTF-8 (their SET line): umlauts and ß are read as such.
            var deDe = Open("de-de/de_DE_frami.aff", "de-de/de_DE_frami.dic");
            Assert.True(deDe.Spell("Grüße"));
            Assert.True(deDe.Spell("Straße"));
            Assert.False(deDe.Spell("Strasse"));
        }
    }
}
