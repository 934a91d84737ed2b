/*
 * Edits a naming-pattern string in a RichTextBox, showing each brace-delimited token such as
 * {Level} as a coloured chip between plain text runs. The Text dependency property is the source
 * of truth. Outside changes rebuild the whole FlowDocument, and edits made in the box are
 * serialized back into Text through PushTextFromDocument, with _suppressDocEvents stopping that
 * write from triggering another rebuild. Because a rebuild replaces the document, the caret and
 * selection are stored as offsets into the serialized string, converted by TextPointerToOffset and
 * MoveCaretToTextOffset. Selection, typing and deletion treat each chip as one unit. The control's
 * height grows with the estimated text width, from one to four lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class TokenNamingEditor : UserControl
    {
        public TokenNamingEditor()
        {
            InitializeComponent();

            // The document is built on load only when it has no blocks or serializes to nothing,
            // so a Text value that is already present at load is shown with chips.
            Loaded += (_, __) =>
            {
                if (rtb.Document.Blocks.Count == 0 || IsDocumentEmpty())
                    RebuildDocument(Text ?? "");
            };

            // The caret is saved on focus loss, mouse-up and key-up, so a later InsertToken call
            // still knows the user's last position after focus has moved to whatever triggered the
            // insert.
            rtb.PreviewLostKeyboardFocus += Rtb_PreviewLostKeyboardFocus;
            rtb.PreviewMouseLeftButtonUp += (_, __) => CaptureCaretFromDocument();
            rtb.PreviewKeyUp += (_, __) => CaptureCaretFromDocument();

        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Raised from Rtb_GotFocus with the RichTextBox's routed event args.
        /// </summary>
        public event RoutedEventHandler? EditorGotFocus;

        /// <summary>
        /// Binds two-way by default, and every change that does not come from PushTextFromDocument
        /// rebuilds the document.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(TokenNamingEditor),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnTextPropertyChanged));

        /// <summary>
        /// Matches a '{', at least one character that is not a brace, then '}'. "{}" is not a
        /// token, and in "{a{b}}" only "{b}" matches.
        /// </summary>
        private static readonly Regex TokenRegex =
            new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);

        /// <summary>
        /// True while this code changes Text, the document or the selection, so the change callback
        /// and the selection and text handlers ignore the events this causes.
        /// </summary>
        private bool _suppressDocEvents;
        /// <summary>
        /// True only while RebuildDocument runs, when the RichTextBox still points at a document
        /// that is being replaced.
        /// </summary>
        private bool _rebuilding;

        // Caret state is saved manually, because WPF loses it after UI events and document rebuilds.
        private int _savedCaretOffset;
        /// <summary>
        /// Counted in characters of the serialized string; 0 means a plain caret.
        /// </summary>
        private int _savedSelectionLength;

        /// <summary>
        /// One line is 22 px and each extra line adds 16. Four lines would need 70 px, so
        /// MaxEditorHeight caps the control at 66.
        /// </summary>
        private const double MinEditorHeight = 22;
        private const double MaxEditorHeight = 66;
        private const double LineHeightPx = 16;

        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TokenNamingEditor editor)
                return;

            // A change pushed from the document already matches what is on screen, and rebuilding
            // here would reset the caret during typing.
            if (editor._suppressDocEvents)
                return;

            editor.RebuildDocument(e.NewValue as string ?? "");
        }

        /// <summary>
        /// Replaces the saved selection with the token in the serialized text, then rebuilds so the
        /// token becomes a chip. For example, in "AB_CD" with caret 2 and selection length 1,
        /// inserting "{Phase}" gives "AB{Phase}CD" and a new caret at 9.
        /// </summary>
        public void InsertToken(string token)
        {
            if (string.IsNullOrEmpty(token))
                return;

            // Without keyboard focus the live selection is stale, so the last saved offsets are
            // used instead.
            if (rtb.IsKeyboardFocusWithin)
                CaptureCaretFromDocument();

            string doc = SerializeDocument();

            if (string.IsNullOrEmpty(doc))
                doc = Text ?? "";

            int caret = _savedCaretOffset;
            int selLen = _savedSelectionLength;

            // The saved offsets may belong to a longer text, so they are clamped. With a document
            // length of 5, caret 7 becomes 5; with caret 3 and length 4, the length becomes 2.
            if (caret < 0)
                caret = 0;

            if (caret > doc.Length)
                caret = doc.Length;

            if (selLen < 0)
                selLen = 0;

            if (caret + selLen > doc.Length)
                selLen = doc.Length - caret;

            if (selLen > 0)
                doc = doc.Remove(caret, selLen);

            doc = doc.Insert(caret, token);

            int newCaret = caret + token.Length;

            // Rebuild first so the chip exists, then push; the push runs with suppression, so Text
            // changes without a second rebuild.
            RebuildDocument(doc);
            PushTextFromDocument();

            _savedCaretOffset = newCaret;
            _savedSelectionLength = 0;

            rtb.Focus();

            // Deferred to Input priority so the caret is placed after focus handling, which could
            // otherwise leave it elsewhere in the new document.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    MoveCaretToTextOffset(newCaret);
                    _savedCaretOffset = newCaret;
                    _savedSelectionLength = 0;
                }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private void Rtb_PreviewLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            CaptureCaretFromDocument();
        }
        /// <summary>
        /// Only width changes matter, because the height is set by ApplyWrapAndGrowHeight itself
        /// and must not retrigger it.
        /// </summary>
        private void TokenNamingEditor_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_rebuilding || rtb?.Document == null)
                return;

            if (e.WidthChanged)
                ApplyWrapAndGrowHeight();
        }
        private void CaptureCaretFromDocument()
        {
            // During a rebuild the selection refers to a document being replaced, so its offsets
            // would be meaningless. If conversion fails, the previous saved values are kept.
            if (_suppressDocEvents || _rebuilding)
                return;

            try
            {
                GetSelectionTextRange(out int start, out int length);

                _savedCaretOffset = start;
                _savedSelectionLength = length;
            }
            catch
            {
            }
        }

        public void ClearText()
        {
            RebuildDocument("");
            PushTextFromDocument();
        }

        /// <summary>
        /// Replaces the whole document with a new FlowDocument built from the value, then syncs
        /// Text to the serialized result.
        /// </summary>
        public void SetTextPreserveUndo(string value)
        {
            RebuildDocument(value ?? "");
            PushTextFromDocument();
        }
        /// <summary>
        /// Splits the text into plain runs and chips. "A{Level}_B" becomes Run "A", chip "{Level}",
        /// Run "_B". The caret is not restored here; callers that need it call
        /// MoveCaretToTextOffset afterwards.
        /// </summary>
        private void RebuildDocument(string text)
        {
            // Both flags keep the text and selection events raised by assigning a new document
            // from being treated as user edits.
            _rebuilding = true;
            _suppressDocEvents = true;

            try
            {
                FlowDocument doc = new FlowDocument
                {
                    PagePadding = new Thickness(0),
                    TextAlignment = TextAlignment.Left,
                    LineHeight = LineHeightPx,
                    FontSize = 11
                };

                Paragraph p = new Paragraph
                {
                    Margin = new Thickness(0),
                    FontSize = 11
                };

                if (!string.IsNullOrEmpty(text))
                {
                    int last = 0;

                    foreach (Match m in TokenRegex.Matches(text))
                    {
                        if (m.Index > last)
                            p.Inlines.Add(new Run(text.Substring(last, m.Index - last)));

                        p.Inlines.Add(CreateTokenContainer(m.Value));

                        last = m.Index + m.Length;
                    }

                    if (last < text.Length)
                        p.Inlines.Add(new Run(text.Substring(last)));
                }

                // An empty run gives an empty paragraph a place where the caret can sit.
                if (p.Inlines.Count == 0)
                    p.Inlines.Add(new Run(""));

                doc.Blocks.Add(p);

                rtb.Document = doc;
                ApplyWrapAndGrowHeight(doc);
            }
            finally
            {
                _suppressDocEvents = false;
                _rebuilding = false;
            }
        }

        /// <summary>
        /// Sets the page width to the box width so text wraps, then sizes the control from an
        /// estimated line count. With a width of 200 and 40 characters including 2 tokens, the
        /// estimate is 40*7+2*8 = 296, giving ceil(1.48) = 2 lines and a height of 22+16 = 38.
        /// </summary>
        private void ApplyWrapAndGrowHeight(FlowDocument? doc = null)
        {
            try
            {
                doc ??= rtb.Document;

                if (doc == null)
                    return;

                double w = rtb.ActualWidth;

                // Before layout the box's width is 0 or 1, so the control's own width minus 4, or
                // 300, is used instead.
                if (w <= 1)
                    w = (ActualWidth > 1 ? ActualWidth - 4 : 300);

                doc.PageWidth = Math.Max(40, w);

                double est = EstimateContentWidth(SerializeDocument());

                int lines = 1;

                if (est > w && w > 1)
                    lines = (int)Math.Ceiling(est / w);

                // The line count is held between 1 and 4, so very long text scrolls rather than
                // growing the control further.
                lines = Math.Max(1, Math.Min(4, lines));

                double targetH = MinEditorHeight + (lines - 1) * LineHeightPx;
                targetH = Math.Max(MinEditorHeight, Math.Min(MaxEditorHeight, targetH));
                Height = targetH;
            }
            catch
            {
                // On any failure the control falls back to a single-line height.
                Height = MinEditorHeight;
            }
        }

        /// <summary>
        /// A rough pixel width: 7 per character plus an extra 8 per token. It is only used to pick
        /// a line count, not to measure real text.
        /// </summary>
        private static double EstimateContentWidth(string plain)
        {
            if (string.IsNullOrEmpty(plain))
                return 0;

            return plain.Length * 7 + TokenRegex.Matches(plain).Count * 8;
        }

        /// <summary>
        /// The token text is stored in the Tag of both the container and the Border, and
        /// SerializeDocument and GetTokenText read it back from there. The TextBlock ignores hit
        /// testing, so clicks reach the Border's handler.
        /// </summary>
        private InlineUIContainer CreateTokenContainer(string token)
        {
            var (fg, bg, border) = GetTokenColors(token);

            TextBlock tb = new TextBlock
            {
                Text = token,
                Foreground = fg,
                FontWeight = FontWeights.Normal,
                FontSize = 11,
                LineHeight = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                IsHitTestVisible = false
            };

            Border badge = new Border
            {
                Background = bg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(2, 0, 2, 0),
                Margin = new Thickness(0),
                Child = tb,
                Cursor = System.Windows.Input.Cursors.Hand,
                SnapsToDevicePixels = true,
                Tag = token,
                Height = LineHeightPx,
                VerticalAlignment = VerticalAlignment.Center
            };

            InlineUIContainer container = new InlineUIContainer(badge)
            {
                BaselineAlignment = BaselineAlignment.Center,
                Tag = token
            };

            // Clicking a chip selects the whole element. The element range is tried after the
            // content range, and the content range is kept if that fails; marking the event
            // handled stops the RichTextBox from placing its own caret.
            badge.PreviewMouseLeftButtonDown += (s, e) =>
            {
                rtb.Focus();
                rtb.Selection.Select(container.ContentStart, container.ContentEnd);

                try
                {
                    rtb.Selection.Select(container.ElementStart, container.ElementEnd);
                }
                catch
                {
                    rtb.Selection.Select(container.ContentStart, container.ContentEnd);
                }

                e.Handled = true;
            };

            return container;
        }

        /// <summary>
        /// Case-insensitive substring checks in the order LEVEL, PHASE, SCOPE, where the first hit
        /// wins, so "{PhaseLevel}" gets the LEVEL colours. Any other token gets the neutral set,
        /// and each call creates new brushes.
        /// </summary>
        private static (Brush fg, Brush bg, Brush border) GetTokenColors(string token)
        {
            string t = (token ?? "").ToUpperInvariant();

            if (t.Contains("LEVEL"))
            {
                return (
                    new SolidColorBrush(Color.FromRgb(139, 0, 139)),
                    new SolidColorBrush(Color.FromRgb(245, 230, 245)),
                    new SolidColorBrush(Color.FromRgb(199, 107, 199))
                );
            }

            if (t.Contains("PHASE"))
            {
                return (
                    new SolidColorBrush(Color.FromRgb(0, 0, 139)),
                    new SolidColorBrush(Color.FromRgb(230, 238, 248)),
                    new SolidColorBrush(Color.FromRgb(91, 141, 224))
                );
            }

            if (t.Contains("SCOPE"))
            {
                return (
                    new SolidColorBrush(Color.FromRgb(0, 109, 109)),
                    new SolidColorBrush(Color.FromRgb(224, 247, 247)),
                    new SolidColorBrush(Color.FromRgb(42, 165, 165))
                );
            }

            return (
                new SolidColorBrush(Color.FromRgb(45, 55, 72)),
                new SolidColorBrush(Color.FromRgb(238, 242, 247)),
                new SolidColorBrush(Color.FromRgb(144, 164, 184))
            );
        }

        /// <summary>
        /// Rebuilds the pattern string from the document: runs give their text, chips give their
        /// stored token, and spans give only their direct runs. Other inline kinds add nothing, and
        /// paragraphs are joined with no separator.
        /// </summary>
        private string SerializeDocument()
        {
            StringBuilder sb = new StringBuilder();

            foreach (Paragraph p in rtb.Document.Blocks.OfType<Paragraph>())
            {
                foreach (Inline inline in p.Inlines.ToList())
                {
                    switch (inline)
                    {
                        case Run run:
                            sb.Append(run.Text);
                            break;

                        // A non-empty container Tag wins over the Border's Tag and the TextBlock
                        // text; GetTokenText uses the same order, so offsets and serialized text
                        // agree.
                        case InlineUIContainer c when c.Tag is string tagStr && !string.IsNullOrEmpty(tagStr):
                            sb.Append(tagStr);
                            break;

                        case InlineUIContainer c when c.Child is Border border:
                            if (border.Tag is string borderTag)
                            {
                                sb.Append(borderTag);
                                break;
                            }
                            if (border.Child is TextBlock textBlock)
                            {
                                sb.Append(textBlock.Text);
                                break;
                            }
                            break;

                        case Span span:
                            foreach (Run r in span.Inlines.OfType<Run>())
                                sb.Append(r.Text);
                            break;
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes the serialized document into Text only when it differs by ordinal comparison.
        /// SetCurrentValue keeps any binding on Text in place, and the suppression flag makes
        /// OnTextPropertyChanged skip the rebuild.
        /// </summary>
        private void PushTextFromDocument()
        {
            string serialized = SerializeDocument();

            if (string.Equals(Text, serialized, StringComparison.Ordinal))
                return;

            _suppressDocEvents = true;

            try
            {
                SetCurrentValue(TextProperty, serialized);
            }
            finally
            {
                _suppressDocEvents = false;
            }
        }

        /// <summary>
        /// Typed braces stay plain text here; they become chips only at the next rebuild, such as
        /// on focus loss.
        /// </summary>
        private void Rtb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressDocEvents || _rebuilding)
                return;

            PushTextFromDocument();
            ApplyWrapAndGrowHeight();
        }

        /// <summary>
        /// Rebuilding on focus loss turns any "{...}" typed as text into chips. The saved caret is
        /// read first and clamped to the new length; the selection length is left unclamped for
        /// InsertToken to limit.
        /// </summary>
        private void Rtb_LostFocus(object sender, RoutedEventArgs e)
        {
            int oldCaret = _savedCaretOffset;
            int oldSel = _savedSelectionLength;

            string serialized = SerializeDocument();

            RebuildDocument(serialized);
            PushTextFromDocument();

            _savedCaretOffset = Math.Min(oldCaret, (serialized ?? "").Length);
            _savedSelectionLength = oldSel;
        }

        /// <summary>
        /// Deferred so the saved caret is applied after the box's own focus and click handling. It
        /// is skipped if focus has already left again.
        /// </summary>
        private void Rtb_GotFocus(object sender, RoutedEventArgs e)
        {
            EditorGotFocus?.Invoke(this, e);

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (!rtb.IsKeyboardFocusWithin)
                        return;

                    MoveCaretToTextOffset(_savedCaretOffset);
                }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Only user selections with focus are handled: the selection is first widened over chips,
        /// then saved, so the saved range always covers whole tokens.
        /// </summary>
        private void Rtb_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressDocEvents || _rebuilding)
                return;

            if (rtb.IsKeyboardFocusWithin)
            {
                ExpandSelectionToFullTokens();
                CaptureCaretFromDocument();
            }
        }

        /// <summary>
        /// Widens a non-empty selection to include any chip it overlaps. Re-selecting raises
        /// SelectionChanged again, which returns early because of the suppression flag; any failure
        /// leaves the selection as it was.
        /// </summary>
        private void ExpandSelectionToFullTokens()
        {
            if (rtb.Selection == null)
                return;

            try
            {
                TextPointer selStart = rtb.Selection.Start;
                TextPointer selEnd = rtb.Selection.End;

                if (selStart.CompareTo(selEnd) == 0)
                    return;

                bool changed = false;
                TextPointer newStart = selStart;
                TextPointer newEnd = selEnd;

                foreach (InlineUIContainer container in EnumerateTokenContainers())
                {
                    TextPointer containerStart = container.ElementStart;
                    TextPointer containerEnd = container.ElementEnd;

                    // A chip overlaps unless it starts at or after the selection end or ends at or
                    // before its start, so chips that only touch the edge are left out.
                    if (!(containerStart.CompareTo(selEnd) >= 0 || containerEnd.CompareTo(selStart) <= 0))
                    {
                        if (containerStart.CompareTo(newStart) < 0)
                        {
                            newStart = containerStart;
                            changed = true;
                        }

                        if (containerEnd.CompareTo(newEnd) > 0)
                        {
                            newEnd = containerEnd;
                            changed = true;
                        }
                    }
                }

                if (changed)
                {
                    _suppressDocEvents = true;

                    try
                    {
                        rtb.Selection.Select(newStart, newEnd);
                    }
                    finally
                    {
                        _suppressDocEvents = false;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Backspace and Delete remove a chip as a whole when one is selected or next to the caret.
        /// Enter is swallowed so the pattern stays one paragraph on one line.
        /// </summary>
        private void Rtb_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Back || e.Key == System.Windows.Input.Key.Delete)
            {
                bool isBackspace = e.Key == System.Windows.Input.Key.Back;

                if (TryDeleteTokenBlock(isBackspace))
                {
                    e.Handled = true;
                    PushTextFromDocument();
                    return;
                }
            }
            else if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Widening first means typed text replaces whole chips rather than part of a selection.
        /// </summary>
        private void Rtb_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!rtb.Selection.IsEmpty)
                ExpandSelectionToFullTokens();
        }

        /// <summary>
        /// Returns true when it handled the key. A non-empty selection is always handled; with an
        /// empty selection, true is returned only when a chip next to the caret was found and
        /// removed.
        /// </summary>
        private bool TryDeleteTokenBlock(bool isBackspace)
        {
            if (!rtb.Selection.IsEmpty)
            {
                ExpandSelectionToFullTokens();
                GetSelectionTextRange(out int selectionStart, out _);

                _suppressDocEvents = true;

                try
                {
                    // Clearing the selection text can leave chips behind, so any chip still
                    // overlapping the selection is removed afterwards.
                    rtb.Selection.Text = "";
                    DeleteSelectedContainers();
                }
                finally
                {
                    _suppressDocEvents = false;
                }

                // The document is rebuilt from its serialized text so what remains is again plain
                // runs and chips, and the caret goes back to where the selection began; the key is
                // marked handled even when nothing was removed.
                RebuildDocument(SerializeDocument());
                MoveCaretToTextOffset(selectionStart);
                return true;
            }

            // With no selection, Backspace looks for a chip ending at or containing the caret, and
            // Delete looks for one starting at or containing it.
            TextPointer caret = rtb.CaretPosition;

            if (caret == null)
                return false;

            InlineUIContainer? target = null;

            if (isBackspace)
            {
                target = FindTokenBefore(caret);
            }
            else
            {
                target = FindTokenAtOrAfter(caret);
            }

            if (target == null)
                return false;

            // Backspace leaves the caret where the chip began; Delete leaves it where it was.
            int caretOffset = TextPointerToOffset(isBackspace ? target.ElementStart : caret);
            _suppressDocEvents = true;

            try
            {
                Paragraph? parent = target.Parent as Paragraph;

                if (parent != null)
                    parent.Inlines.Remove(target);
            }
            finally
            {
                _suppressDocEvents = false;
            }

            // Rebuilding after the removal merges the neighbouring runs back into the normal
            // layout.
            RebuildDocument(SerializeDocument());
            MoveCaretToTextOffset(caretOffset);
            return true;
        }

        /// <summary>
        /// The container list is copied first because removing inlines while enumerating them would
        /// change the collection.
        /// </summary>
        private void DeleteSelectedContainers()
        {
            TextPointer selStart = rtb.Selection.Start;
            TextPointer selEnd = rtb.Selection.End;

            foreach (InlineUIContainer container in EnumerateTokenContainers().ToList())
            {
                TextPointer start = container.ElementStart;
                TextPointer end = container.ElementEnd;

                if (start.CompareTo(selEnd) < 0 && end.CompareTo(selStart) > 0)
                    (container.Parent as Paragraph)?.Inlines.Remove(container);
            }
        }

        /// <summary>
        /// The first pass finds a chip whose end is the caret or that spans it. The second pass
        /// checks the previous context position, which catches a caret separated from the chip by
        /// an element boundary.
        /// </summary>
        private InlineUIContainer? FindTokenBefore(TextPointer caret)
        {
            foreach (InlineUIContainer container in EnumerateTokenContainers())
            {
                TextPointer start = container.ElementStart;
                TextPointer end = container.ElementEnd;

                if (end.CompareTo(caret) == 0)
                    return container;

                if (start.CompareTo(caret) < 0 && end.CompareTo(caret) >= 0)
                    return container;
            }

            TextPointer? prevPos = caret.GetNextContextPosition(LogicalDirection.Backward);

            if (prevPos != null)
            {
                foreach (InlineUIContainer container in EnumerateTokenContainers())
                {
                    if (container.ElementStart.CompareTo(prevPos) <= 0 &&
                        container.ElementEnd.CompareTo(prevPos) >= 0)
                    {
                        return container;
                    }

                    if (container.ElementEnd.CompareTo(caret) == 0)
                        return container;
                }
            }

            return null;
        }

        /// <summary>
        /// Mirrors FindTokenBefore in the forward direction: a chip starting at or spanning the
        /// caret, then one at the next context position.
        /// </summary>
        private InlineUIContainer? FindTokenAtOrAfter(TextPointer caret)
        {
            foreach (InlineUIContainer container in EnumerateTokenContainers())
            {
                TextPointer start = container.ElementStart;
                TextPointer end = container.ElementEnd;

                if (start.CompareTo(caret) <= 0 && end.CompareTo(caret) > 0)
                    return container;

                if (start.CompareTo(caret) == 0)
                    return container;
            }

            TextPointer? nextPos = caret.GetNextContextPosition(LogicalDirection.Forward);

            if (nextPos != null)
            {
                foreach (InlineUIContainer container in EnumerateTokenContainers())
                {
                    if (container.ElementStart.CompareTo(nextPos) <= 0 &&
                        container.ElementEnd.CompareTo(nextPos) >= 0)
                    {
                        return container;
                    }

                    if (container.ElementStart.CompareTo(caret) == 0)
                        return container;
                }
            }

            return null;
        }

        /// <summary>
        /// Yields only the direct children of paragraphs, and treats every InlineUIContainer as a
        /// token chip.
        /// </summary>
        private IEnumerable<InlineUIContainer> EnumerateTokenContainers()
        {
            foreach (Paragraph p in rtb.Document.Blocks.OfType<Paragraph>())
            {
                foreach (InlineUIContainer container in p.Inlines.OfType<InlineUIContainer>())
                    yield return container;
            }
        }

        private bool IsDocumentEmpty()
        {
            return string.IsNullOrEmpty(SerializeDocument());
        }

        /// <summary>
        /// The offsets are swapped if the selection is reversed. If conversion throws, the result
        /// is a caret at the end of the serialized text.
        /// </summary>
        private void GetSelectionTextRange(out int start, out int length)
        {
            start = 0;
            length = 0;

            try
            {
                TextPointer selStart = rtb.Selection.Start;
                TextPointer selEnd = rtb.Selection.End;

                start = TextPointerToOffset(selStart);
                int end = TextPointerToOffset(selEnd);

                if (end < start)
                    (start, end) = (end, start);

                length = end - start;
            }
            catch
            {
                start = SerializeDocument().Length;
                length = 0;
            }
        }

        /// <summary>
        /// Walks the inlines, adding up their serialized lengths until the pointer is reached. A
        /// chip counts only if the pointer is at or after its end, so a pointer inside or before a
        /// chip maps to the chip's start. In "AB{Level}C", a pointer just after the chip maps to 9.
        /// </summary>
        private int TextPointerToOffset(TextPointer pointer)
        {
            if (pointer == null)
                return SerializeDocument().Length;

            // Moves the pointer to forward gravity at the same position before comparing it with
            // run and chip bounds.
            pointer = pointer.GetPositionAtOffset(0, LogicalDirection.Forward) ?? pointer;

            int offset = 0;

            foreach (Paragraph p in rtb.Document.Blocks.OfType<Paragraph>())
            {
                foreach (Inline inline in p.Inlines.ToList())
                {
                    switch (inline)
                    {
                        case Run run:
                        {
                            string text = run.Text ?? "";

                            TextPointer runStart = run.ContentStart;

                            if (run.ContentEnd.CompareTo(pointer) <= 0)
                            {
                                offset += text.Length;
                            }
                            else if (runStart.CompareTo(pointer) >= 0)
                            {
                                return offset;
                            }
                            else
                            {
                                try
                                {
                                    string prefix = new TextRange(runStart, pointer).Text ?? "";
                                    // Newlines that TextRange can add at element boundaries are
                                    // not part of the serialized text, so they are removed; the
                                    // count is also capped at the run's length.
                                    prefix = prefix.Replace("\r", "").Replace("\n", "");
                                    offset += Math.Min(prefix.Length, text.Length);
                                }
                                catch
                                {
                                    // This fallback steps one character at a time until a position
                                    // reaches the pointer.
                                    for (int i = 0; i < text.Length; i++)
                                    {
                                        TextPointer? pos = runStart.GetPositionAtOffset(i + 1, LogicalDirection.Forward);

                                        if (pos == null || pos.CompareTo(pointer) >= 0)
                                        {
                                            offset += i;
                                            return offset;
                                        }
                                    }

                                    offset += text.Length;
                                }

                                return offset;
                            }

                            break;
                        }

                        case InlineUIContainer container:
                        {
                            string tokenText = GetTokenText(container);

                            TextPointer containerEnd = container.ElementEnd;

                            if (containerEnd.CompareTo(pointer) <= 0)
                            {
                                offset += tokenText.Length;
                            }
                            else
                            {
                                return offset;
                            }

                            break;
                        }
                    }
                }
            }

            return offset;
        }

        /// <summary>
        /// The inverse of TextPointerToOffset: finds the inline holding the target offset and
        /// places a collapsed selection there. The comparison is greater-or-equal, so an offset on
        /// a run boundary lands at that run's end. A negative target lands at the very start, and
        /// one past all text goes to the document end.
        /// </summary>
        private void MoveCaretToTextOffset(int targetOffset)
        {
            try
            {
                int offset = 0;

                foreach (Paragraph p in rtb.Document.Blocks.OfType<Paragraph>())
                {
                    foreach (Inline inline in p.Inlines.ToList())
                    {
                        switch (inline)
                        {
                            case Run run:
                            {
                                string text = run.Text ?? "";

                                if (offset + text.Length >= targetOffset)
                                {
                                    // In "AB{Level}C", target 1 falls in run "AB" at local offset
                                    // 1, and target 2 lands at the end of that run.
                                    int localOffset = Math.Max(0, Math.Min(text.Length, targetOffset - offset));
                                    TextPointer pos = run.ContentStart.GetPositionAtOffset(localOffset, LogicalDirection.Forward)
                                                      ?? run.ContentEnd;

                                    rtb.CaretPosition = pos;
                                    rtb.Selection.Select(pos, pos);
                                    return;
                                }

                                offset += text.Length;
                                break;
                            }

                            case InlineUIContainer container:
                            {
                                string tokenText = GetTokenText(container);

                                // An offset that falls inside a token's text places the caret
                                // after the chip, because a chip cannot hold a caret inside it;
                                // an offset at the chip's start places it before the chip.
                                if (offset + tokenText.Length >= targetOffset)
                                {
                                    TextPointer pos = targetOffset <= offset ? container.ElementStart : container.ElementEnd;
                                    rtb.CaretPosition = pos;
                                    rtb.Selection.Select(pos, pos);
                                    return;
                                }

                                offset += tokenText.Length;
                                break;
                            }
                        }
                    }
                }

                // Reached only when the target is beyond the serialized length.
                rtb.CaretPosition = rtb.Document.ContentEnd;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same precedence as SerializeDocument, so offsets computed from chips match
        /// positions in the serialized text.
        /// </summary>
        private static string GetTokenText(InlineUIContainer container)
        {
            if (container.Tag is string tagStr && !string.IsNullOrEmpty(tagStr))
                return tagStr;

            if (container.Child is Border taggedBorder && taggedBorder.Tag is string borderTag)
                return borderTag;

            if (container.Child is Border border && border.Child is TextBlock textBlock)
                return textBlock.Text ?? "";

            return "";
        }
    }
}
