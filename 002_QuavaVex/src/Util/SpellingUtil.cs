/*
 * Provides spell checking, suggestions, stems, morphology, hyphenation and synonyms through one
 * lazily created NHunspell instance. The constructor picks dictionary files by
 * UpdateHandler.Cobrand, then loads the user's custom words file into the spelling engine. Each
 * query method returns an empty list, an empty string, false or null when its engine is missing or
 * its input is blank, and it logs engine errors rather than throwing them. Custom words are kept
 * both in the engine and in a text file with one word per line, and the add and remove methods
 * update both.
 */
using QuavaVex.Properties;
using NHunspell;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuavaVex.Util
{
    public class SpellingUtil
    {
        private Hunspell _hunspellEngine;
        private Hyphen _hyphenationEngine;
        private MyThes _thesaurusEngine;
        static string _customWordFileName = "CustomWords.txt";
        static string _customWordPath = "";
        static Logger _logger = LogManager.GetLogger("SpellingUtil");
        private static SpellingUtil _instance;

        public static SpellingUtil Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SpellingUtil();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Any failure is logged and leaves the later engines null. If Hunspell fails to load,
        /// _customWordPath also stays empty and every spelling query returns its default. The
        /// dictionary paths are relative, so they resolve against the current working directory.
        /// </summary>
        protected SpellingUtil()
        {
            string cobrand = UpdateHandler.Cobrand;
            try
            {
                // Only en-gb loads a thesaurus, so GetSynonyms returns null for every other
                // cobrand. The match is case-insensitive through ToLower.
                if(cobrand.ToLower() == "en-gb")
                {
                    _hunspellEngine = new NHunspell.Hunspell("Resources\\en-gb\\en_gb.aff", "Resources\\en-gb\\en_gb.dic");
                    _hyphenationEngine = new NHunspell.Hyphen("Resources\\en-gb\\hyph_en_gb.dic");
                    _thesaurusEngine = new MyThes("Resources\\th_en_us_new.dat");
                }
                else if (cobrand.ToLower() == "de-de")
                {
                    _hunspellEngine = new NHunspell.Hunspell("Resources\\de-de\\de_DE_frami.aff", "Resources\\de-de\\de_DE_frami.dic");
                    _hyphenationEngine = new NHunspell.Hyphen("Resources\\de-de\\hyph_de_DE.dic");

                }
                else
                {
                    // Any other cobrand value uses the default dictionaries.
                    _hunspellEngine = new NHunspell.Hunspell("Resources\\en_us.aff", "Resources\\en_us.dic");
                    _hyphenationEngine = new NHunspell.Hyphen("Resources\\hyph_en_us.dic");
                }
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The custom words file sits in a QuavaVexData folder under LocalApplicationData.
                _customWordPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaVexData\\"), _customWordFileName);
                LoadCustomWords();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "exception while initializing hunspell");
            }
        }

        /// <summary>
        /// Adds each line as a word, blank lines included. A missing file simply means there are no
        /// custom words.
        /// </summary>
        void LoadCustomWords()
        {
            if (_hunspellEngine != null && File.Exists(_customWordPath))
            {
                string[] wordsToAdd = File.ReadAllLines(_customWordPath);
                foreach (string wordToAdd in wordsToAdd)
                {
                    _hunspellEngine.Add(wordToAdd);
                }
            }
        }

        public bool CheckSpelling(string inputWord)
        {
            bool isSpelledCorrectly = false;
            // Blank input and a missing engine both report false, the same result as a
            // misspelling.
            if (_hunspellEngine != null && !string.IsNullOrWhiteSpace(inputWord))
            {
                try
                {
                    isSpelledCorrectly = _hunspellEngine.Spell(inputWord);

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while checking spelling suggestions for {0}", inputWord);
                }
            }

            return isSpelledCorrectly;
        }

        public List<string> GetSpellingSuggestions(string inputWord)
        {
            List<string> suggestions = new List<string>();
            if (_hunspellEngine != null && !string.IsNullOrWhiteSpace(inputWord))
            {
                try
                {
                    suggestions = _hunspellEngine.Suggest(inputWord);
                    
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while getting spelling suggestions for {0}", inputWord);
                }
            }
            return suggestions;
        }

        /// <summary>
        /// Reads the file rather than the engine, so it works even when the engine failed to load.
        /// The list is sorted with the default string comparison. A missing file or an unset path
        /// is logged and yields an empty list.
        /// </summary>
        public List<string> GetCustomDictionary()
        {
            List<string> customWords = new List<string>();
            try
            {
                customWords = File.ReadLines(_customWordPath).ToList();
                customWords.Sort();
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Exception while geting custom word dictionary");
            }
            return customWords;
        }

        public void AddWordToCustomDictionary(string  newWord)
        {
            try
            {
                if (_hunspellEngine != null && !string.IsNullOrEmpty(newWord))
                {
                    // The file is written first, so if the write throws, the engine is not
                    // changed. A word that is already present is appended again.
                    File.AppendAllText(_customWordPath, newWord + Environment.NewLine);
                    _hunspellEngine.Add(newWord);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while trying to add word to custom dictionary: {0}",newWord);
            }
        }

        public void RemoveWordToCustomDictionary(string wordToRemove)
        {
            try
            {
                if (_hunspellEngine != null && !string.IsNullOrEmpty(wordToRemove))
                {
                    // Removes every line exactly equal to the word, case-sensitively. ToList reads
                    // the whole file before WriteAllLines reopens it for writing, which is what
                    // lets the same path be read and then rewritten.
                    File.WriteAllLines(_customWordPath,
                        File.ReadLines(_customWordPath).Where(l => l != wordToRemove).ToList());
                    // If reading the file throws, for example because it is missing, the engine is
                    // left unchanged.
                    _hunspellEngine.Remove(wordToRemove);

                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while trying to remove word to custom dictionary: {0}", wordToRemove);
            }
        }

        public List<string> GetStems(string inputWord)
        {
            List <string> suggestions = new List<string>();
            if (_hunspellEngine != null && !string.IsNullOrWhiteSpace(inputWord))
            {
                try
                {
                    // Stem, Generate and Analyze pass straight through to Hunspell behind the same
                    // null, blank-input and exception guards.
                    suggestions = _hunspellEngine.Stem(inputWord);

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while getting spelling suggestions for {0}", inputWord);
                }
            }
            return suggestions;
        }

        public List<string> GetGenerated(string baseWord, string lateralWord)
        {
            List<string> suggestions = new List<string>();
            // Both words must be non-blank; Hunspell generates forms of baseWord patterned on
            // lateralWord.
            if (_hunspellEngine != null && !string.IsNullOrWhiteSpace(baseWord) && !string.IsNullOrWhiteSpace(lateralWord))
            {
                try
                {
                    suggestions = _hunspellEngine.Generate(baseWord, lateralWord);

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while generating for {0} given {1}", baseWord, lateralWord);
                }
            }
            return suggestions;
        }

        public List<string> GetMorphology(string inputWord)
        {
            List<string> suggestions = new List<string>();
            if (_hunspellEngine != null && !string.IsNullOrWhiteSpace(inputWord))
            {
                try
                {
                    suggestions = _hunspellEngine.Analyze(inputWord);

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while getting morphology for {0}", inputWord);
                }
            }
            return suggestions;
        }

        public string GetHyphenation(string inputWord)
        {
            string word = string.Empty;
            if (_hyphenationEngine != null && !string.IsNullOrWhiteSpace(inputWord))
            {
                try
                {
                    // Returns only the hyphenated form of the word; the other fields of the result
                    // are discarded.
                    word = _hyphenationEngine.Hyphenate(inputWord).HyphenatedWord;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while getting hyphenation for {0}", inputWord);
                }
            }
            return word;
        }

        public NHunspell.ThesResult GetSynonyms(string inputWord)
        {
            NHunspell.ThesResult syno = null;
            // Needs both engines because the thesaurus lookup is also given the spelling engine.
            if (_hunspellEngine != null && _thesaurusEngine != null && !string.IsNullOrWhiteSpace(inputWord))
            {
                try
                {
                    syno = _thesaurusEngine.Lookup(inputWord, _hunspellEngine);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while getting synonyms for {0}", inputWord);
                }
            }
            return syno;
        }
    }
}
