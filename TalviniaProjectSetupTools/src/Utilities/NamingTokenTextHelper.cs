/*
 * Makes brace-delimited tokens behave as single units when Backspace or Delete is pressed in a WPF
 * text box. TryHandleKey chooses a range to cut: the current selection widened to cover every
 * token it touches, or else the one token beside the caret. ApplyDelete then cuts that range,
 * places the caret and pushes the new text to the binding source. A true result means the key
 * press was fully processed here; false leaves plain characters and other keys to the text box's
 * own editing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace Talvinia.ProjectSetupTools.Utilities
{
    /// <summary>
    /// Backspace/Delete removes one full token (or a selection that touches tokens).
    /// </summary>
    public static class NamingTokenTextHelper
    {
        /// <summary>
        /// A token is an opening brace, one or more non-brace characters and a closing brace, so
        /// "{}" is not a token and in "{a{b}}" only "{b}" matches.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(
            @"\{[^{}]+\}",
            RegexOptions.Compiled);

        /// <summary>
        /// Half-open range: Start is the index of '{' and End is one past '}'.
        /// </summary>
        private readonly struct TokenRange
        {
            public int Start { get; }
            public int End { get; }
            public int Length => End - Start;

            public TokenRange(int start, int end)
            {
                Start = start;
                End = end;
            }
        }

        public static bool TryHandleKey(TextBox textBox, Key key)
        {
            if (textBox == null) return false;
            if (key != Key.Back && key != Key.Delete) return false;

            var text = textBox.Text ?? "";
            var selectionStart = textBox.SelectionStart;
            var selectionLength = textBox.SelectionLength;

            // With a selection, the whole selection is deleted here even when it touches no token,
            // so plain text is also removed by this method.
            if (selectionLength > 0)
            {
                ExpandSelectionToTokens(text, selectionStart, selectionStart + selectionLength,
                    out var expandStart, out var expandEnd);

                if (expandEnd <= expandStart)
                    return false;

                ApplyDelete(textBox, text, expandStart, expandEnd);
                return true;
            }

            // The caret is clamped into 0..text.Length before it is used as an index.
            var caret = textBox.CaretIndex;
            if (caret < 0) caret = 0;
            if (caret > text.Length) caret = text.Length;

            if (key == Key.Back)
            {
                if (caret <= 0) return false;

                var token = FindTokenForBackspace(text, caret);
                if (token.HasValue)
                {
                    ApplyDelete(textBox, text, token.Value.Start, token.Value.End);
                    return true;
                }
            }
            else
            {
                if (caret >= text.Length) return false;

                var token = FindTokenForDelete(text, caret);
                if (token.HasValue)
                {
                    ApplyDelete(textBox, text, token.Value.Start, token.Value.End);
                    return true;
                }
            }

            return false;
        }

        private static List<TokenRange> GetTokens(string text)
        {
            var tokens = new List<TokenRange>();
            if (string.IsNullOrEmpty(text)) return tokens;

            foreach (Match m in TokenRegex.Matches(text))
            {
                if (!m.Success) continue;
                tokens.Add(new TokenRange(m.Index, m.Index + m.Length));
            }

            return tokens;
        }

        /// <summary>
        /// Backspace takes a token that contains the caret or ends at it. In "A{B}C" the token
        /// spans 1..4: caret 4 (just after '}') or caret 2 qualifies, while caret 1 (before '{')
        /// does not.
        /// </summary>
        private static TokenRange? FindTokenForBackspace(string text, int caret)
        {
            foreach (var t in GetTokens(text))
            {
                if (t.Start < caret && caret <= t.End)
                    return t;
            }

            return null;
        }

        /// <summary>
        /// Delete takes a token that contains the caret or starts at it. In "A{B}C", caret 1
        /// (before '{') qualifies and caret 4 (after '}') does not.
        /// </summary>
        private static TokenRange? FindTokenForDelete(string text, int caret)
        {
            foreach (var t in GetTokens(text))
            {
                if (t.Start <= caret && caret < t.End)
                    return t;
            }

            return null;
        }

        /// <summary>
        /// Expand a selection so any token it touches is removed completely.
        /// </summary>
        private static void ExpandSelectionToTokens(
            string text,
            int selStart,
            int selEnd,
            out int expandStart,
            out int expandEnd)
        {
            expandStart = selStart;
            expandEnd = selEnd;
            // Reversed bounds are put in order first so the overlap test below works either way.
            if (selEnd < selStart)
            {
                var swap = selStart;
                selStart = selEnd;
                selEnd = swap;
                expandStart = selStart;
                expandEnd = selEnd;
            }

            foreach (var t in GetTokens(text))
            {
                // The comparisons are strict, so a token that only touches the selection edge is
                // left alone. In "x{ab}y" with selection 2..3, the token 1..5 overlaps and the
                // range widens to 1..5.
                var overlaps = t.Start < selEnd && t.End > selStart;
                if (!overlaps) continue;

                if (t.Start < expandStart) expandStart = t.Start;
                if (t.End > expandEnd) expandEnd = t.End;
            }
        }

        private static void ApplyDelete(TextBox textBox, string text, int start, int end)
        {
            // Bounds are clamped to the text so Remove cannot be given an out-of-range span, and
            // an empty range leaves the text unchanged.
            if (start < 0) start = 0;
            if (end > text.Length) end = text.Length;
            if (end <= start) return;

            var newText = text.Remove(start, end - start);
            textBox.Text = newText;
            textBox.CaretIndex = start;
            textBox.SelectionLength = 0;

            // Pushes the new text to the bound source at once instead of waiting for the binding's
            // trigger, which is LostFocus by default for TextBox.Text. With no binding there is
            // nothing to update.
            var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            bindingExpression?.UpdateSource();
        }
    }
}
