/*
 * Pairs a mail search text with the EmailSearchFilter it applies under, both given at
 * construction.
 */
using QuavaVex.Enums;

namespace QuavaVex.Models
{
    public class MailSearchItem
    {
        public MailSearchItem(string text, EmailSearchFilter type)
        {
            SearchText = text;
            SearchType = type;
        }

        public string SearchText { get; set; }
        public EmailSearchFilter SearchType { get; set; }

        /// <summary>The text the mailbox's search history box (AutoCompleteUrlBar) filters its entries by.</summary>
        public override string ToString() => SearchText;
    }
}
