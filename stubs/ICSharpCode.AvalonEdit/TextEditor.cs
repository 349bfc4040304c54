// Plain stand-in written for this project: a text box with the text editor's members the notes
// editor uses (load, save, caret, modified flag). No syntax colouring, line numbers or folds.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
            nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor), new PropertyMetadata(false));

        public static readonly DependencyProperty WordWrapProperty = DependencyProperty.Register(
            nameof(WordWrap), typeof(bool), typeof(TextEditor),
            new PropertyMetadata(false, (d, e) => ((TextEditor)d).TextWrapping = (bool)e.NewValue ? TextWrapping.Wrap : TextWrapping.NoWrap));

        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            TextArea = new TextArea(this);
            Document = new TextDocument(this);
        }

        /// <summary>Kept for the markup; the stand-in draws no line numbers.</summary>
        public bool ShowLineNumbers
        {
            get => (bool)GetValue(ShowLineNumbersProperty);
            set => SetValue(ShowLineNumbersProperty, value);
        }

        public bool WordWrap
        {
            get => (bool)GetValue(WordWrapProperty);
            set => SetValue(WordWrapProperty, value);
        }

        public TextArea TextArea { get; }

        public TextDocument Document { get; }

        public int CaretOffset
        {
            get => CaretIndex;
            set => CaretIndex = value;
        }

        /// <summary>True after any change to the text since the last Load or Save.</summary>
        public bool IsModified { get; set; }

        public void Load(string fileName)
        {
            Text = File.ReadAllText(fileName);
            IsModified = false;
        }

        public void Save(string fileName)
        {
            File.WriteAllText(fileName, Text);
            IsModified = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            IsModified = true;
            base.OnTextChanged(e);
        }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>The editing area of a text editor.</summary>
    public class TextArea
    {
        internal TextArea(TextEditor editor)
        {
            Editor = editor;
        }

        internal TextEditor Editor { get; }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>The document shown by a text editor.</summary>
    public class TextDocument
    {
        private readonly TextEditor editor;

        internal TextDocument(TextEditor editor)
        {
            this.editor = editor;
        }

        public string Text => editor.Text;
    }
}
