/*
 * Limits input on the customer form. The two phone boxes accept digits only, and the two money
 * boxes accept digits with at most one comma and two digits after it. Both typing and pasting are
 * checked, with paste handlers attached in the constructor. Money input is judged on the text the
 * box would hold after the edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarmeVan.Desktop.Views;

public partial class CreateCustomerView : UserControl
{
    public CreateCustomerView()
    {
        InitializeComponent();
        DataObject.AddPastingHandler(TxtPhone, Phone_Pasting);
        DataObject.AddPastingHandler(TxtSecondaryPhone, Phone_Pasting);
        DataObject.AddPastingHandler(TxtOpeningBalance, Money_Pasting);
        DataObject.AddPastingHandler(TxtCreditLimit, Money_Pasting);
    }

    private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void Phone_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // The paste is cancelled unless the clipboard holds text made only of digits; "0532 123"
        // is rejected because of the space.
        if (!e.DataObject.GetDataPresent(DataFormats.Text) ||
            e.DataObject.GetData(DataFormats.Text) is not string text ||
            text.Any(character => !char.IsDigit(character)))
        {
            e.CancelCommand();
        }
    }

    private void Money_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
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
    /// Removes the selection and puts the new text at its start, e.g. "12,34" with "34" selected
    /// plus typed "5" gives "12,5".
    /// </summary>
    private static string BuildCandidateText(TextBox textBox, string insertedText)
    {
        return textBox.Text
            .Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, insertedText);
    }

    private static bool IsValidMoneyText(string text)
    {
        // Empty text counts as valid so the field can be cleared.
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        int separatorIndex = text.IndexOf(',');
        // With two or more commas the first and last positions differ, so "1,2,3" is rejected.
        if (separatorIndex != text.LastIndexOf(','))
        {
            return false;
        }

        for (int i = 0; i < text.Length; i++)
        {
            if (!char.IsDigit(text[i]) && text[i] != ',')
            {
                return false;
            }
        }

        // With a comma, at most two characters may follow: for "1,234" that count is 5 - 1 - 1 = 3
        // and fails, while "12,5" gives 1.
        return separatorIndex < 0 || text.Length - separatorIndex - 1 <= 2;
    }
}
