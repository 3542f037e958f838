using System.Collections.Generic;
using QuavaVex.ViewModels;
using Xunit;

namespace QuavaVex.Tests
{
    public class SpellCheckWindowTests
    {
        private class Editor : IHtmlEditor
        {
            public List<string> Replaced = new List<string>();
            public void SelectWord(object editorChildNodesIndices, int offset = 0) { }
            public int ReplaceWord(string text, object editorChildNodesIndices, int offset = 0) { Replaced.Add(text + " at " + editorChildNodesIndices); return offset; }
            public void SpellCheckFinished(bool canceled = false) { }
            public void AddWordToDictionary(string word) { }
        }

        [Fact]
        public void ReplaceAll_ReplacesTheCurrentWordOnceAndLaterOccurrencesFromTheList()
        {
            var editor = new Editor();
            var transfer = new SpellCheckTransfer(editor, new List<object> { "recieve", "recieve" }, new List<object> { "0 0 7", "0 8 7" }) { SendWhenDone = true };
            var vm = new SpellCheckWindowViewModel();
            vm.SetContext(transfer);
            vm.LoadedCommand.Execute(null);
            vm.QuestionableWord = "recieve";
            vm.SelectedSpellingSuggestion = "receive";

            vm.ReplaceAllCommand.Execute(null);

            Assert.Equal(new[] { "receive at 0 0 7", "receive at 0 8 7" }, editor.Replaced);
        }
    }
}
