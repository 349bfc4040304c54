// Plain stand-in written for this project: the most-recently-used document list, kept to
// MaxDocumentCount entries and saved as one location per line.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ActiproSoftware.Windows.DocumentManagement;

public class DocumentReference
{
    public DocumentReference(Uri location)
    {
        Location = location;
    }

    public Uri Location { get; }

    public override string ToString() => Location?.ToString();
}

public class RecentDocumentManager
{
    private int maxDocumentCount = 10;

    public RecentDocumentManager()
    {
        Documents.CollectionChanged += OnDocumentsChanged;
    }

    public ObservableCollection<DocumentReference> Documents { get; } = new();

    public int MaxDocumentCount
    {
        get => maxDocumentCount;
        set
        {
            maxDocumentCount = Math.Max(0, value);
            TrimToMax();
        }
    }

    /// <summary>One absolute location per line, newest first.</summary>
    public string Serialize()
        => string.Join(Environment.NewLine, Documents.Where(d => d.Location != null).Select(d => d.Location.AbsoluteUri));

    /// <summary>Replaces the list with the locations in the text; lines that are not absolute URIs are skipped.</summary>
    public void Deserialize(string text)
    {
        Documents.Clear();
        if (string.IsNullOrWhiteSpace(text))
            return;

        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Uri.TryCreate(line, UriKind.Absolute, out var uri))
                Documents.Add(new DocumentReference(uri));
        }
    }

    private void OnDocumentsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
            TrimToMax();
    }

    private void TrimToMax()
    {
        while (Documents.Count > maxDocumentCount)
            Documents.RemoveAt(Documents.Count - 1);
    }
}
