/*
 * Limits the expense amount box to digits with at most one comma and no more than two digits after
 * it. Both typed and pasted text are checked against the text the box would hold after the edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarmeVan.Desktop.Views;

public partial class CreateExpenseView : UserControl
{
    public CreateExpenseView()
    {
        InitializeComponent();
        DataObject.AddPastingHandler(TxtAmount, Money_Pasting);
    }

    private void Money_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            // Input from a sender that is not a TextBox is swallowed.
            e.Handled = true;
            return;
        }

        e.Handled = !IsValidMoneyText(BuildCandidateText(textBox, e.Text));
    }

    private void Money_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox ||
            !e.DataObject.GetDataPresent(DataFormats.Text) ||
            e.DataObject.GetData(DataFormats.Text) is not string pastedText ||
            !IsValidMoneyText(BuildCandidateText(textBox, pastedText)))
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// Replaces the current selection with the inserted text, so overwriting a selection is judged
    /// on the resulting value.
    /// </summary>
    private static string BuildCandidateText(TextBox textBox, string insertedText)
    {
        return textBox.Text
            .Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, insertedText);
    }

    private static bool IsValidMoneyText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        int separatorIndex = text.IndexOf(',');
        // Differing first and last comma positions mean more than one comma, e.g. "1,,2".
        if (separatorIndex != text.LastIndexOf(','))
        {
            return false;
        }

        // Every character must be a digit or a comma, and at most two may follow the comma: "7,50"
        // passes, "7,505" fails.
        return text.All(character => char.IsDigit(character) || character == ',') &&
               (separatorIndex < 0 || text.Length - separatorIndex - 1 <= 2);
    }
}
