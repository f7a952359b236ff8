/*
 * Keeps the installment plan's total amount box to digits with one optional comma and up to two
 * decimals. Both typing and pasting are validated on the text the edit would produce.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarmeVan.Desktop.Views;

public partial class CreateInstallmentPlanView : UserControl
{
    public CreateInstallmentPlanView()
    {
        InitializeComponent();
        DataObject.AddPastingHandler(TxtTotalAmount, Money_Pasting);
    }

    private void Money_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            // A sender that is not a TextBox gets its input blocked.
            e.Handled = true;
            return;
        }

        e.Handled = !IsValidMoneyText(BuildCandidateText(textBox, e.Text));
    }

    private void Money_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // The paste is cancelled when the clipboard has no text or when the result of inserting it
        // would fail the money rule.
        if (sender is not TextBox textBox ||
            !e.DataObject.GetDataPresent(DataFormats.Text) ||
            e.DataObject.GetData(DataFormats.Text) is not string pastedText ||
            !IsValidMoneyText(BuildCandidateText(textBox, pastedText)))
        {
            e.CancelCommand();
        }
    }

    private static string BuildCandidateText(TextBox textBox, string insertedText)
    {
        // Builds the post-edit text: the selected span is removed and the inserted text placed at
        // the selection start.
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
        // A second comma makes IndexOf and LastIndexOf disagree, so the text is rejected.
        if (separatorIndex != text.LastIndexOf(','))
        {
            return false;
        }

        // Digits and a single comma only; for "100,25" two characters follow the comma and it
        // passes, while "100,255" fails.
        return text.All(character => char.IsDigit(character) || character == ',') &&
               (separatorIndex < 0 || text.Length - separatorIndex - 1 <= 2);
    }
}
