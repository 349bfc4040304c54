/*
 * Shows one session's notes file in an AvalonEdit editor and writes the text back to the same path
 * on Save or Ctrl+S, then closes. If the file does not exist yet, it is created with a header
 * line. The constructor records the path and whether the file existed, installs XML folding and
 * subscribes to text changes before it loads. Because of that order, the initial load already runs
 * the folding and title refresh. The title and the header runs always show the file name, and the
 * title gains an asterisk while the editor reports unsaved changes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Folding;

namespace customDialogueTest
{
    public partial class EditorWindow : Window
    {
        private FoldingManager _foldingManager;
        private XmlFoldingStrategy _foldingStrategy;
        private string _currentFilePath;
        private bool _isNewFile;
        private string _sessionName;

        public EditorWindow(string filePath, string session)
        {
            InitializeComponent();

            _sessionName = session;
            _currentFilePath = filePath;
            // Decided once, before anything is written; LoadFile uses it to choose between
            // creating the file and loading it.
            _isNewFile = !File.Exists(filePath);

            _foldingManager = FoldingManager.Install(AvalonTextEditor.TextArea);
            _foldingStrategy = new XmlFoldingStrategy();

            AvalonTextEditor.TextChanged += OnTextChanged;
            LoadFile();
            Loaded += (s, e) =>
            {
                AvalonTextEditor.Focus();
                // Puts the caret after the last character, so for a new file typing continues
                // below the header line.
                AvalonTextEditor.CaretOffset = AvalonTextEditor.Text.Length;
            };
            UpdateTitle();
        }

        private void LoadFile()
        {
            try
            {
                if (_isNewFile)
                {
                    // The header goes both into the editor and onto disk, so the file exists even
                    // if the user closes without saving; a failure in either step is reported by
                    // the catch below.
                    AvalonTextEditor.Text = $"{_sessionName} notes{Environment.NewLine}";
                    File.WriteAllText(_currentFilePath, $"{_sessionName} notes{Environment.NewLine}");
                }
                else
                {
                    AvalonTextEditor.Load(_currentFilePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error handling file: {ex.Message}", "File Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AvalonTextEditor.Save(_currentFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving file: {ex.Message}", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reached only when the save succeeded, so the window stays open after a failure.
            this.Close();
        }

        private void AvalonTextEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must be exactly Control, so Ctrl+Shift+S does not save; setting Handled
            // stops the editor from also processing the keystroke.
            if ((Keyboard.Modifiers == ModifierKeys.Control) && (e.Key == Key.S))
            {
                e.Handled = true;
                try
                {
                    AvalonTextEditor.Save(_currentFilePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error saving file: {ex.Message}", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                this.Close();
            }
        }

        private void OnTextChanged(object sender, EventArgs e)
        {
            if (_foldingStrategy != null && _foldingManager != null)
            {
                // Folds are recomputed over the whole document on every edit.
                _foldingStrategy.UpdateFoldings(_foldingManager, AvalonTextEditor.Document);
            }
            
            UpdateTitle();
        }

        private void UpdateTitle()
        {
            string fileName = Path.GetFileName(_currentFilePath);
            this.Title = $"Avalon Editor - {fileName}" + (AvalonTextEditor.IsModified ? "*" : "");

            if (FileNameRun != null && FilePathRun != null)
            { 
                FileNameRun.Text = fileName;
                FilePathRun.Text = _currentFilePath;
            }
        }

        public string GetContent()
        {
            return AvalonTextEditor.Text;
        }

        public void SetContent(string content)
        {
            AvalonTextEditor.Text = content;
        }
    }
}
