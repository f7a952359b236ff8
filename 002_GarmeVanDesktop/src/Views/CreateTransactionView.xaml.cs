/*
 * Limits the amount box to digits with one optional comma and at most two decimals. Key input and
 * paste both rebuild the text as it would read after the edit, and they cancel the edit when that
 * text fails the check.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarmeVan.Desktop.Views
{
    public partial class CreateTransactionView : UserControl
    {
        public CreateTransactionView()
        {
            InitializeComponent();
            DataObject.AddPastingHandler(TxtAmount, Money_Pasting);
        }

        private void Money_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox) { e.Handled = true; return; }
            e.Handled = !IsValidMoneyText(BuildCandidateText(textBox, e.Text));
        }

        private void Money_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is TextBox textBox && e.DataObject.GetDataPresent(DataFormats.Text)
                && e.DataObject.GetData(DataFormats.Text) is string pasted
                && IsValidMoneyText(BuildCandidateText(textBox, pasted)))
                return;
            e.CancelCommand();
        }

        /// <summary>
        /// The selected text is dropped before the insertion. For example, typing "5" over the
        /// selected "12" in "12,3" gives "5,3".
        /// </summary>
        private static string BuildCandidateText(TextBox textBox, string insertedText)
            => textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, insertedText);

        private static bool IsValidMoneyText(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            // first is -1 when there is no comma. When IndexOf and LastIndexOf differ, the text
            // holds two or more commas.
            var first = text.IndexOf(',');
            if (first != text.LastIndexOf(',')) return false;
            return text.All(character => char.IsDigit(character) || character == ',')
                && (first < 0 || text.Length - first - 1 <= 2);
        }
    }
}
