/*
 * Shows one TrackReportCorner and keeps its Note in step with an inline editor, reporting drags
 * and note changes to the host through events. SetCorner must run first, since it sets Corner,
 * which every edit path reads and writes; while Corner is null, a commit only closes the edit box.
 * Both thumbs share the drag and double-click handlers, and the host moves the control using the
 * deltas from Dragged. The TextBox's Visibility serves as the editing flag that the lost-focus
 * handler, CommitEditIfActive and RefreshNoteVisibility all check.
 */
using CircuitToolsV3.Implementations.Classes;

namespace CircuitToolsV3.Implementations.Controls;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class TrackReportCalloutBox : UserControl
{
    /// <summary>
    /// Raised when the note text changes (either via the inline edit box committing
    /// or programmatically via <see cref="CommitEditIfActive"/>). The host should
    /// mirror the change back to <see cref="CircuitToolsV3.Implementations.Classes.TrackReportCorner.Note"/>.
    /// </summary>
    public event EventHandler? NoteChanged;

    public event EventHandler<Vector>? Dragged;
    public event EventHandler? DragCompleted;

    public TrackReportCorner? Corner
    {
        get;
        private set;
    }

    public TrackReportCalloutBox()
    {
        this.InitializeComponent();
    }

    public void SetCorner(TrackReportCorner corner)
    {
        this.Corner = corner;
        // A Number of zero or below leaves the header blank; for example, 0 shows "" and 7 shows
        // "7".
        this.CornerNumberText.Text = corner.Number > 0 ? corner.Number.ToString() : string.Empty;
        this.CornerNameText.Text = corner.Name;
        this.NoteTextBlock.Text = corner.Note;
        this.NoteTextBox.Text = corner.Note;
        this.RefreshNoteVisibility();
    }

    private void RefreshNoteVisibility()
    {
        // The TextBox is mutually exclusive with the TextBlock — during an
        // active edit the TextBox owns the note space, otherwise the block shows.
        bool editing = this.NoteTextBox.Visibility == Visibility.Visible;
        // The note block shows only when no edit is active and the note is non-empty, so an empty
        // note takes up no space.
        this.NoteTextBlock.Visibility = !editing && !string.IsNullOrEmpty(this.NoteTextBlock.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnThumbDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // This passes on the change the Thumb reports for each drag step; the control never moves
        // itself.
        this.Dragged?.Invoke(this, new Vector(e.HorizontalChange, e.VerticalChange));
    }

    private void OnThumbDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        this.DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void OnThumbMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        this.BeginNoteEdit();
        // Marking the click handled keeps it from bubbling on to the host.
        e.Handled = true;
    }

    private void BeginNoteEdit()
    {
        this.NoteTextBlock.Visibility = Visibility.Collapsed;
        this.NoteTextBox.Visibility = Visibility.Visible;
        this.NoteTextBox.Text = this.Corner?.Note ?? string.Empty;
        this.NoteTextBox.Focus();
        // Selecting all the text means the first keystroke replaces the old note.
        this.NoteTextBox.SelectAll();
    }

    private void OnNoteTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                // Restore the original note before closing the edit box.
                this.NoteTextBox.Text = this.Corner?.Note ?? string.Empty;
                // Commit is false, so the note stays as it was and NoteChanged is not raised.
                this.CommitNoteEdit(false);
                e.Handled = true;
                break;
            // Shift+Enter is not handled here and stays with the TextBox.
            case Key.Enter when (Keyboard.Modifiers & ModifierKeys.Shift) == 0:
                this.CommitNoteEdit(true);
                e.Handled = true;
                break;
        }
    }

    private void OnNoteTextBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The box is collapsed before any focus loss that follows Escape or Enter, so this check
        // stops a second commit and keeps a cancelled edit from being saved.
        if (this.NoteTextBox.Visibility != Visibility.Visible)
        {
            return;
        }

        this.CommitNoteEdit(true);
    }

    /// <summary>
    /// Commit any in-progress note edit (e.g. when the user starts a body drag
    /// without first blurring the TextBox). Safe to call when no edit is active.
    /// </summary>
    public void CommitEditIfActive()
    {
        if (this.NoteTextBox.Visibility != Visibility.Visible)
        {
            return;
        }

        this.CommitNoteEdit(true);
    }

    private void CommitNoteEdit(bool commit)
    {
        if (commit && this.Corner != null)
        {
            string typed = this.NoteTextBox.Text ?? string.Empty;
            // The ordinal compare is case-sensitive, so "Late apex" against "late apex" counts as
            // a change, while identical text raises no event.
            if (!string.Equals(typed, this.Corner.Note, StringComparison.Ordinal))
            {
                this.Corner.Note = typed;
                this.NoteTextBlock.Text = typed;
                this.NoteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        this.NoteTextBox.Visibility = Visibility.Collapsed;
        // Setting Visible first lets RefreshNoteVisibility collapse the block again if the note is
        // empty.
        this.NoteTextBlock.Visibility = Visibility.Visible;
        this.RefreshNoteVisibility();
    }
}
