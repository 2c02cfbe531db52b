// Stand-in for the AvalonEdit text editor: a plain multi-line, monospace text box with the members
// the JSON editor uses. A highlighting definition is stored, not drawn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        private readonly TextBox _textBox = new()
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            FontFamily = new FontFamily("Consolas"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        public TextEditor()
        {
            _textBox.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
            _textBox.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
            _textBox.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
            TextArea = new TextArea(_textBox);
            Content = _textBox;
        }

        public event EventHandler? TextChanged;

        public string Text
        {
            get => _textBox.Text;
            set => _textBox.Text = value;
        }

        public int CaretOffset
        {
            get => _textBox.CaretIndex;
            set => _textBox.CaretIndex = value;
        }

        public IHighlightingDefinition? SyntaxHighlighting { get; set; }

        /// <summary>There is no line-number margin; the brush is kept.</summary>
        public Brush? LineNumbersForeground { get; set; }

        public TextArea TextArea { get; }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea
    {
        private readonly TextBox _textBox;

        internal TextArea(TextBox textBox)
        {
            _textBox = textBox;
            Caret = new Caret(textBox);
        }

        public Caret Caret { get; }

        public Brush SelectionBrush
        {
            get => _textBox.SelectionBrush;
            set => _textBox.SelectionBrush = value;
        }

        public Brush SelectionForeground
        {
            get => _textBox.SelectionTextBrush;
            set => _textBox.SelectionTextBrush = value;
        }
    }

    public class Caret
    {
        private readonly TextBox _textBox;

        internal Caret(TextBox textBox) => _textBox = textBox;

        public Brush CaretBrush
        {
            get => _textBox.CaretBrush;
            set => _textBox.CaretBrush = value;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition;

    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition? GetDefinition(string name);
    }

    /// <summary>No definitions are built in, so no name is found.</summary>
    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        public static HighlightingManager Instance { get; } = new();

        public IHighlightingDefinition? GetDefinition(string name) => null;
    }

    internal sealed class HighlightingDefinition : IHighlightingDefinition;
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>Returns a definition for the .xshd document; its rules are not read, since nothing is drawn.</summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver) =>
            new HighlightingDefinition();
    }
}
