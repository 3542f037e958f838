/*
 * Spell-check hooks for an HTML editor: select or replace a word located by node indices and
 * offset, finish checking, and add words to the dictionary.
 */
namespace QuavaVex.ViewModels
{
  public interface IHtmlEditor
  {
    void SelectWord(object editorChildNodesIndices, int offset = 0);
    int ReplaceWord(string text, object editorChildNodesIndices, int offset = 0);
    void SpellCheckFinished(bool canceled = false);
    void AddWordToDictionary(string word);
  }
}
