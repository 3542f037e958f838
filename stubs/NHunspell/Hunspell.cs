// Stand-in for NHunspell: spelling and suggestions are handed on to WeCantSpell.Hunspell; hyphenation, thesaurus,
// stemming, analysis and generation are not provided (no caller in 002 reaches them) and throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Linq;
using WeCantSpell.Hunspell;

namespace NHunspell
{
    public class Hunspell : IDisposable
    {
        private readonly WordList _words;

        public Hunspell(string affFile, string dictFile)
        {
            _words = WordList.CreateFromFiles(dictFile, affFile);
        }

        public bool Spell(string word) => _words.Check(word);

        public List<string> Suggest(string word) => _words.Suggest(word).ToList();

        public bool Add(string word) => _words.Add(word);

        public bool Remove(string word) => _words.Remove(word) > 0;

        public List<string> Stem(string word) => throw new NotSupportedException("Stemming is not provided by this stand-in.");

        public List<string> Analyze(string word) => throw new NotSupportedException("Analysis is not provided by this stand-in.");

        public List<string> Generate(string word, string sample) => throw new NotSupportedException("Generation is not provided by this stand-in.");

        public void Dispose() { }
    }

    public class Hyphen : IDisposable
    {
        public Hyphen(string dictFile) { }

        public HyphenResult Hyphenate(string word) => throw new NotSupportedException("Hyphenation is not provided by this stand-in.");

        public void Dispose() { }
    }

    public class HyphenResult
    {
        public string HyphenatedWord { get; set; }
    }

    public class MyThes
    {
        public MyThes(string datFile) { }

        public ThesResult Lookup(string word, Hunspell stemming) => throw new NotSupportedException("The thesaurus is not provided by this stand-in.");
    }

    public class ThesResult { }
}
