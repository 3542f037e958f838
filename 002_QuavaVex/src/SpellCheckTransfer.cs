using System.Collections.Generic;
using System.Linq;
using QuavaVex.ViewModels;

namespace QuavaVex
{
    public class SpellCheckTransfer
    {
        private IHtmlEditor _editor;
        private List<object> _text;
        private List<object> _indices;

        // If true, when the spell checking of this document is done, we want to force a refresh of 
        // the document so the updated text is sent back.
        public bool SendWhenDone { get; set; }

        public IHtmlEditor Editor 
        { 
            get { return _editor; }
            private set { _editor = value; }
        }

        public List<object> Text
        {
            get { return _text; }
            private set { _text = value; }
        }

        public List<object> Indices
        {
            get { return _indices; }
            private set { _indices = value; }
        }

        /// <summary>
        /// Given an index in the Text/Index set, determines if the piece of text at the index
        /// has the same source node as the preceding piece of text.
        /// </summary>
        /// <param name="index">Index of the entry to check against the one before it.</param>
        /// <returns>True if the nodes have the same source node, false if they do not.</returns>
        public bool IsSameAsPreviousTextNode(int index)
        {
            // Make sure that the index is valid to check and has an entry preceding it.
            if ((1 > index) ||
                (Indices.Count() <= index))
            {
                return false;
            }

            string[] lastItemParts = (Indices[index - 1] as string).Split(' ');
            string[] itemParts = (Indices[index] as string).Split(' ');

            return (lastItemParts[0] == itemParts[0]);
        }

        public SpellCheckTransfer(IHtmlEditor inEditor, List<object> inText, List<object> inIndices)
        {
            Editor = inEditor;
            Text = inText;
            Indices = inIndices;

            SendWhenDone = false;
        }
    }
}
