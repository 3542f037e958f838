/*
 * A TextBlock that rebuilds its Inlines so that text matching HighlightText, ignoring case, is
 * drawn with the system highlight brushes. Highlighting reruns when Text, HighlightTextPattern or,
 * unless HighlightTrigger is TextChangedOnly, HighlightText changes. When HighlightTextPattern
 * occurs in the text, a separate mode splits on the pattern instead. HighlightInProgress stops the
 * control's own writes to Text from starting another highlight pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Represents a text HightableTextBlock control
    /// </summary>
    public class HighlightableTextBlock : TextBlock
    {
        /// <summary>
        /// Identifies the HighlightText dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightTextProperty = 
                DependencyProperty.Register("HighlightText", typeof(string), typeof(HighlightableTextBlock),
                    new PropertyMetadata(OnHighlightTextChanged));

        /// <summary>
        /// Identifies the HighlightTextPattern dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightTextPatternProperty =
                DependencyProperty.Register("HighlightTextPattern", typeof(string), typeof(HighlightableTextBlock),
                    new PropertyMetadata(OnHighlightTextPatternChanged));

        /// <summary>
        /// With TextChangedOnly, changing HighlightText does not rehighlight; the next Text change
        /// does.
        /// </summary>
        public enum HighlightTriggerMode
        {
            HighlightTextOrTextChanged,
            TextChangedOnly
        }

        /// <summary>
        /// Static, so this one-entry regex cache is shared by every instance.
        /// </summary>
        private static Regex _cachedFindHighlight = null;
        private static string _cachedHighlightText = null;


        /// <summary>
        /// Text changes are watched through a property descriptor, and the handler is removed on
        /// Unloaded so the descriptor stops calling this control.
        /// </summary>
        public HighlightableTextBlock()
        {
            // If we don't want to highlight until the caller changes us explicitly?
            HighlightTrigger = HighlightTriggerMode.HighlightTextOrTextChanged;
            // find a dependency property descriptor for a text block
            DependencyPropertyDescriptor textProperty = DependencyPropertyDescriptor.FromProperty(TextProperty, typeof(TextBlock));
            // add a value change event handler
            textProperty.AddValueChanged(this, OnValueChange);
            // unload event handler
            this.Unloaded += (object sender, RoutedEventArgs e) =>
            {
                textProperty.RemoveValueChanged(this, OnValueChange);
            };
            // load event handler; removing first keeps a single registration
            this.Loaded += (object sender, RoutedEventArgs e) =>
            {
                textProperty.RemoveValueChanged(this, OnValueChange);
                textProperty.AddValueChanged(this, OnValueChange);
            };

        }

        /// <summary>
        /// The regex is rebuilt only when this instance's HighlightText differs from the text last
        /// cached by any instance. Escaping makes the text literal, and the capture group makes
        /// Split keep the matches as separate parts.
        /// </summary>
        private Regex CacheFindRegex()
        {
            var currentText = HighlightText;
            if(_cachedHighlightText != currentText)
            {
                if(!String.IsNullOrEmpty(currentText))
                {
                    _cachedFindHighlight = new Regex(String.Format("({0})", Regex.Escape(currentText)), RegexOptions.Compiled | RegexOptions.IgnoreCase);
                }
                else
                {
                    _cachedFindHighlight = null;
                }
                _cachedHighlightText = currentText;
            }
            return _cachedFindHighlight;
        }

        /// <summary>
        /// Gets or sets the string that should be highlighted.
        /// </summary>
        public string HighlightText
        {
            get { return (string)GetValue(HighlightTextProperty); }
            set { SetValue(HighlightTextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the regex or formatted string that must match a string in the text, otherwise the text will not be highlighted.
        /// </summary>
        public string HighlightTextPattern
        {
            get { return (string)GetValue(HighlightTextPatternProperty); }
            set { SetValue(HighlightTextPatternProperty, value); }
        }

        public HighlightTriggerMode HighlightTrigger { get; set; }
        private bool HighlightInProgress { get; set; }

        private void OnValueChange(object sender, System.EventArgs arg)
        {
            var txtBlock = sender as HighlightableTextBlock;
            // The in-progress check drops the change event raised when Highlight itself assigns
            // Text.
            if(txtBlock != null && txtBlock.HighlightInProgress == false)
            {
                Highlight();
            }
        }

        /// <summary>
        /// Handler for changing the value of the highlight text pattern property.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnHighlightTextPatternChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            HighlightableTextBlock ctrl = d as HighlightableTextBlock;
            if (ctrl != null)
            {
                ctrl.Highlight();
            }
        }

        /// <summary>
        /// Handler for changing the value of the highlight text property.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnHighlightTextChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            HighlightableTextBlock ctrl = d as HighlightableTextBlock;
            if (    ctrl != null && 
                    ctrl.HighlightTrigger != HighlightTriggerMode.TextChangedOnly)
            {
                ctrl.Highlight();
            }
        }

        private void Highlight()
        {
            var highlightPattern = HighlightTextPattern;
            // exitCode is true only when both Text and the pattern are non-empty and Text contains
            // the pattern (ordinal, case-sensitive); true selects the pattern mode.
            var exitCode = !(string.IsNullOrEmpty(Text) || string.IsNullOrEmpty(highlightPattern) || !Text.Contains(highlightPattern));
            // Returns early when there is no pattern match, no HighlightText, and the content is
            // still plain (no inlines, or one default-styled inline).
            if (!exitCode && (Inlines.Count == 0 || (Inlines.Count == 1 && Inlines.FirstInline.OverridesDefaultStyle == false)) && string.IsNullOrEmpty(HighlightText))
                return;

            var text = Text;
            if (!string.IsNullOrEmpty(text))
            {
                HighlightInProgress = true;

                var pattern = CacheFindRegex();
                if (exitCode || pattern != null)
                {
                    // In pattern mode, the parts are the pieces between occurrences of the
                    // pattern, with the pattern itself dropped; in the other mode, the regex split
                    // replaces them, so "Hello world" with "o" gives "Hell","o"," w","o","rld".
                    string[] parts = text.Split(new string[]{highlightPattern}, System.StringSplitOptions.RemoveEmptyEntries);
                    if (!exitCode)
                    {
                        parts = pattern.Split(text);
                    }
                    Inlines.Clear();
                    // In pattern mode, highlighting alternates starting from whether the text
                    // begins with the pattern; for example, "a-b-c" with "-" gives plain "a",
                    // highlighted "b", plain "c".
                    var skipNext = !string.IsNullOrEmpty(highlightPattern) && text.StartsWith(highlightPattern);
                    foreach (string part in parts)
                    {
                        // Reads as (exitCode && skipNext) || the part equals HighlightText
                        // ignoring case.
                        if (exitCode && skipNext || string.Compare(part, HighlightText, System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Inlines.Add(new Span(new Run(part))
                                                    {
                                                        Background = SystemColors.HighlightBrush,
                                                        Foreground = SystemColors.HighlightTextBrush,
                                                    });
                            skipNext = false;
                        }
                        else
                        {
                            Inlines.Add(part);
                            if (exitCode)
                            {
                                skipNext = true;
                            }
                        }
                    }
                    
                }
                else
                {
                    // With no pattern match and no HighlightText, the plain text is restored,
                    // replacing any earlier highlighted spans.
                    Inlines.Clear();
                    Text = text;
                }
                HighlightInProgress = false;
            }
        }
    }
}
