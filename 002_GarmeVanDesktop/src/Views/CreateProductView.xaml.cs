/*
 * Restricts the sale and cost price boxes to amounts made only of digits, with at most one comma
 * and at most two digits after it. Typed text and pasted text go through the same check: the box's
 * text is rebuilt as it would read after the edit, with any selection replaced, and the edit is
 * blocked when that result fails.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarmeVan.Desktop.Views
{
    public partial class CreateProductView : UserControl
    {
        public CreateProductView()
        {
            InitializeComponent();
            DataObject.AddPastingHandler(TxtSalePrice, Money_Pasting);
            DataObject.AddPastingHandler(TxtCostPrice, Money_Pasting);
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

        private static string BuildCandidateText(TextBox textBox, string insertedText)
            => textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, insertedText);

        /// <summary>
        /// Example: "12,5" and "12," pass, "1,234" fails with three digits after the comma and
        /// "1,2,3" fails on two commas. A dot, minus sign or space is rejected, and empty text
        /// passes.
        /// </summary>
        private static bool IsValidMoneyText(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            var first = text.IndexOf(',');
            if (first != text.LastIndexOf(',')) return false;
            return text.All(character => char.IsDigit(character) || character == ',')
                && (first < 0 || text.Length - first - 1 <= 2);
        }
    }
}
