// Plain stand-in written for this project: folding support. The stand-in editor shows no folds,
// so the strategy finds none.
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

public class FoldingManager
{
    private FoldingManager(TextArea textArea)
    {
        TextArea = textArea;
    }

    public TextArea TextArea { get; }

    public static FoldingManager Install(TextArea textArea) => new(textArea ?? throw new ArgumentNullException(nameof(textArea)));
}

public class XmlFoldingStrategy
{
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
    }
}
