/*
 * Renders a small markdown subset as WPF inlines through two attached properties: Text targets a
 * TextBlock and DocSource targets a RichTextBox. Both rebuild their content on every value change.
 * BuildInlines handles line-level syntax (headings, bullets, breaks). Each line's text then passes
 * through a chain: split on bold markers, split that on backticks, then scan the non-code pieces
 * for links. Clicked links open through the shell only for absolute http, https or mailto targets.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Controls;

namespace Syderio.Modules.Chat.Views
{
    public static class ChatMarkdown
    {
        /// <summary>
        /// Matches [label](target) where the target has no ')' or whitespace; group 1 is the label,
        /// group 2 the target.
        /// </summary>
        private static readonly Regex LinkRx =
            new(@"\[([^\]]+)\]\(([^)\s]+)\)", RegexOptions.Compiled);

        /// <summary>
        /// A value set on anything other than a TextBlock is stored but renders nothing.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(ChatMarkdown),
                new PropertyMetadata(null, OnTextChanged));

        public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);
        public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock tb) return;
            Render(tb, e.NewValue as string);
        }

        /// <summary>Render markdown into <paramref name="tb"/> (inline runs + links).</summary>
        public static void Render(TextBlock tb, string? markdown)
        {
            // Clearing first makes a new value replace the old content instead of appending to it.
            tb.Inlines.Clear();
            BuildInlines(tb.Inlines, markdown);
        }

        // -------- RichTextBox rendering --------
        public static readonly DependencyProperty DocSourceProperty =
            DependencyProperty.RegisterAttached("DocSource", typeof(string), typeof(ChatMarkdown),
                new PropertyMetadata(null, OnDocChanged));

        public static void SetDocSource(DependencyObject d, string value) => d.SetValue(DocSourceProperty, value);
        public static string? GetDocSource(DependencyObject d) => (string?)d.GetValue(DocSourceProperty);

        private static void OnDocChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RichTextBox rtb) return;
            RenderInto(rtb, e.NewValue as string);
        }

        /// <summary>
        /// Render markdown into a <see cref="RichTextBox"/> document as a single
        /// paragraph: headings, bullets, inline formatting and hyperlinks.
        /// </summary>
        public static void RenderInto(RichTextBox rtb, string? markdown)
        {
            // A fresh document replaces the whole previous one on each change; zero padding keeps
            // the text flush with the box edges.
            var doc = new FlowDocument { PagePadding = new Thickness(0) };
            var para = new Paragraph();
            para.Margin = new Thickness(0);

            BuildInlines(para.Inlines, markdown);

            doc.Blocks.Add(para);
            rtb.Document = doc;
        }

        /// <summary>
        /// Populates an <see cref="InlineCollection"/> with parsed prose:
        /// headings (<c>## X</c>), bullets (<c>- x</c>), line breaks,
        /// inline code, bold and markdown links.
        /// </summary>
        private static void BuildInlines(InlineCollection sink, string? markdown)
        {
            // Null or empty input leaves the target empty, so a cleared TextBlock shows nothing.
            if (string.IsNullOrEmpty(markdown)) return;

            // CRLF and lone CR become LF; a LineBreak goes between lines, never after the last, so
            // "a\n\nb" yields a, break, break, b.
            string[] lines = markdown.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            bool first = true;
            foreach (string raw in lines)
            {
                if (!first) sink.Add(new LineBreak());
                first = false;

                string l = raw;

                // "## Heading" / "### Heading"
                int hl = 0;
                while (hl < l.Length && l[hl] == '#') hl++;
                // A heading needs 1 to 6 '#' followed by a space, so "#tag" or "####### x" fall
                // through as plain text; headings are only bolded, not resized.
                if (hl > 0 && hl <= 6 && hl < l.Length && l[hl] == ' ')
                {
                    AppendBoldSplit(sink, l.Substring(hl + 1).Trim(), forceBold: true);
                    continue;
                }

                // Bullets: "- item" / "* item" (inline code supported too).
                string t = l.TrimStart();
                // Tested on the trimmed line, so indented bullets count, but their indentation is
                // dropped and the marker becomes a bullet character plus two spaces.
                if (t.StartsWith("- ") || t.StartsWith("* "))
                {
                    sink.Add(new Run("\u2022  "));
                    AppendBoldSplit(sink, t.Substring(2), forceBold: false);
                    continue;
                }

                // Plain lines keep their leading whitespace.
                AppendBoldSplit(sink, l, forceBold: false);
            }
        }

        /// <summary>
        /// Splits text on <c>**bold**</c> markers into inline runs before passing
        /// each piece to the inline-code handler, which in turn handles links.
        /// </summary>
        private static void AppendBoldSplit(InlineCollection sink, string text, bool forceBold)
        {
            // "a **b** c" splits to ["a ", "b", " c"], making index 1 bold; an unmatched "a **b"
            // still bolds "b".
            string[] parts = text.Split(new[] { "**" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                // Odd segments (indices 1, 3…) sit between ** pairs → bold
                AppendCode(sink, parts[i], bold: forceBold || (i % 2 == 1));
            }
        }

        private static void AppendCode(InlineCollection sink, string text, bool bold)
        {
            // Split on backtick pairs; odd-indexed segments are inline code.
            string[] parts = text.Split('`');
            // Code runs ignore the bold flag and are not scanned for links; because this runs per
            // bold segment, backticks straddling a ** marker do not pair.
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 1)
                    sink.Add(new Run(parts[i]) { FontFamily = new FontFamily("Consolas") });
                else
                    AppendLinks(sink, parts[i], bold);
            }
        }

        private static void AppendLinks(InlineCollection sink, string text, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return;

            int last = 0;
            // last marks the end of the previous match, so the text between matches becomes plain
            // runs.
            foreach (Match m in LinkRx.Matches(text))
            {
                if (m.Index > last) AddRun(sink, text.Substring(last, m.Index - last), bold);

                var url = m.Groups[2].Value;
                try
                {
                    var run = new Run(m.Groups[1].Value);
                    var link = new Hyperlink(run)
                    {
                        NavigateUri = new Uri(url, UriKind.RelativeOrAbsolute)
                    };
                    if (bold) link.FontWeight = FontWeights.Bold;
                    link.RequestNavigate += OnNavigate;
                    sink.Add(link);
                }
                catch
                {
                    AddRun(sink, m.Value, bold);
                }
                last = m.Index + m.Length;
            }

            // Any text after the final link is kept.
            if (last < text.Length) AddRun(sink, text.Substring(last), bold);
        }

        private static void AddRun(InlineCollection sink, string text, bool bold)
        {
            // Skips the empty strings that the splits produce, such as the piece before a leading
            // "**".
            if (string.IsNullOrEmpty(text)) return;
            var run = new Run(text);
            if (bold) run.FontWeight = FontWeights.Bold;
            sink.Add(run);
        }

        private static void OnNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                var uri = e.Uri;
                // Relative targets and other schemes are ignored, and so are any errors from
                // launching.
                if (uri != null && uri.IsAbsoluteUri &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
                {
                    Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                }
            }
            catch { }
            // Handled is set whether or not anything was launched, so the event stops routing
            // here.
            e.Handled = true;
        }
    }
}
