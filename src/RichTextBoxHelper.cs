/*
 * Turns the result model into displayable rich text. The converter builds a FlowDocument from
 * RichTextViewModel's message, and the attached Document property lets a binding push that
 * document into a RichTextBox, whose own Document property is not bindable.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace SetupEnv
{
    public class RichTextBoxHelper : DependencyObject
    {
        public static readonly DependencyProperty DocumentProperty =
                DependencyProperty.RegisterAttached(
                        "Document",
                        typeof(FlowDocument),
                        typeof(RichTextBoxHelper),
                        new FrameworkPropertyMetadata((FlowDocument?)null, new PropertyChangedCallback(Document_Changed)));

        public static FlowDocument GetDocument(DependencyObject obj)
        {
            return (FlowDocument)obj.GetValue(DocumentProperty);
        }

        public static void SetDocument(DependencyObject obj, FlowDocument value)
        {
            obj.SetValue(DocumentProperty, value);
        }

        /// <summary>
        /// Runs on each new value and copies it into the box's Document; on any other element type
        /// it does nothing.
        /// </summary>
        private static void Document_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RichTextBox richTextBox)
            {
                return;
            }

            richTextBox.Document = GetDocument(richTextBox);
        }
    }

    public class RichTextViewModel
    {
        public string Result { get; set; } = string.Empty; // 結果コードを格納
        public string Message { get; set; } = "結果取得中…(自動で再実行する場合があります)";
    }

    public class RichTextVmToFlowDocumentConverter : IValueConverter
    {
        /// <summary>
        /// Builds a new document on each call, so replacing RichVM is what refreshes the text;
        /// changing Message on the existing object raises no notification. Values of other types
        /// leave the target untouched.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not RichTextViewModel vm)
            {
                return Binding.DoNothing;
            }

            var paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run(vm.Message));
            paragraph.Inlines.Add(new LineBreak());
            // BlockLineHeight makes every line, wrapped ones included, exactly 40
            // device-independent units tall.
            var document = new FlowDocument(paragraph)
            {
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = 40,
                TextAlignment = TextAlignment.Left
            };
            return document;
        }

        /// <summary>
        /// One-way only: edits in the box never flow back to the model.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
