// STAND-IN for the Markdown.Xaml library (not served by NuGet here): only what the pages call. It
// turns a small Markdown text (headings, paragraphs, *emphasis*, **strong**, [links](url)) into a
// FlowDocument whose links run HyperlinkCommand.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace Markdown.Xaml
{
    public class Markdown : DependencyObject
    {
        private static readonly Regex Inline = new Regex(@"\[(?<text>[^\]]+)\]\((?<url>[^)]+)\)|\*\*(?<strong>[^*]+)\*\*|\*(?<em>[^*]+)\*");

        public ICommand HyperlinkCommand { get; set; }

        public FlowDocument Transform(string text)
        {
            var document = new FlowDocument();
            foreach (var block in Regex.Split((text ?? string.Empty).Replace("\r\n", "\n").Trim(), @"\n\s*\n"))
            {
                var heading = Regex.Match(block, @"^(#+)\s*(.*)$", RegexOptions.Singleline);
                var paragraph = new Paragraph();
                if (heading.Success)
                {
                    paragraph.FontWeight = FontWeights.Bold;
                    // Heading size is worked out here, bold and 18 for # down to 12 for #### or
                    // more; Markdown.Xaml itself applies its Heading1Style to Heading4Style styles
                    // instead.
                    paragraph.FontSize = 20 - 2 * Math.Min(heading.Groups[1].Length, 4);
                }
                AddInlines(paragraph.Inlines, heading.Success ? heading.Groups[2].Value : block.Replace('\n', ' '));
                document.Blocks.Add(paragraph);
            }
            return document;
        }

        private void AddInlines(InlineCollection inlines, string text)
        {
            var at = 0;
            foreach (Match m in Inline.Matches(text))
            {
                inlines.Add(new Run(text.Substring(at, m.Index - at)));
                if (m.Groups["url"].Success)
                {
                    inlines.Add(new Hyperlink(new Run(m.Groups["text"].Value)) { Command = HyperlinkCommand, CommandParameter = m.Groups["url"].Value });
                }
                else if (m.Groups["strong"].Success)
                {
                    inlines.Add(new Bold(new Run(m.Groups["strong"].Value)));
                }
                else
                {
                    inlines.Add(new Italic(new Run(m.Groups["em"].Value)));
                }
                at = m.Index + m.Length;
            }
            inlines.Add(new Run(text.Substring(at)));
        }
    }

    public class TextToFlowDocumentConverter : DependencyObject, IValueConverter
    {
        public Markdown Markdown { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => (Markdown ?? new Markdown()).Transform(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
