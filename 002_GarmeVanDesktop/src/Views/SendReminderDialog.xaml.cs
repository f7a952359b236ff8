/*
 * Lets an operator send a reminder to one customer over WhatsApp or SMS. The constructor fills the
 * subtitle, prefills the amount when the balance is positive and draws a first preview. Once the
 * window loads, the server's channel capabilities decide which radio buttons and the send button
 * are enabled. Every input change redraws the preview, and after each send attempt the same two
 * capability flags decide whether the button comes back on.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Desktop.Views;

public partial class SendReminderDialog : Window
{
    private readonly IReminderService _reminderService;
    private readonly IDialogService _dialogService;
    private readonly Customer _customer;
    /// <summary>
    /// Both flags start false and are set only by the capability load, so they gate the send button
    /// until the server answers.
    /// </summary>
    private bool _whatsAppEnabled;
    private bool _smsEnabled;

    public SendReminderDialog(IReminderService reminderService, IDialogService dialogService, Customer customer, decimal currentBalance)
    {
        _reminderService = reminderService;
        _dialogService = dialogService;
        _customer = customer;

        InitializeComponent();

        TxtSubtitle.Text = $"'{customer.FullName}' isimli müşteriye hatırlatma gönderin.";
        // A zero or negative balance leaves the amount box as the XAML sets it, so -15.00 is not
        // prefilled.
        if (currentBalance > 0)
            TxtAmount.Text = currentBalance.ToString("0.00", CultureInfo.CurrentCulture);

        UpdatePreview();
        // Capabilities are fetched after the window is shown, so opening the dialog does not wait
        // on the service.
        Loaded += async (_, _) => await LoadCapabilitiesAsync();
    }

    private async Task LoadCapabilitiesAsync()
    {
        // Kept off while the fetch is pending, so a send cannot start before the channel flags are
        // known.
        BtnSend.IsEnabled = false;
        var caps = await _reminderService.GetCapabilitiesAsync();
        // A null result is treated as both channels being unavailable, which leaves the send
        // button disabled.
        if (caps is null)
        {
            TxtChannelWarning.Text = "Sunucuya ulaşılamadı — bildirim durumu doğrulanamadı.";
            TxtChannelWarning.Visibility = Visibility.Visible;
            _whatsAppEnabled = false;
            _smsEnabled = false;
        }
        else
        {
            _whatsAppEnabled = caps.WhatsAppEnabled;
            _smsEnabled = caps.SmsEnabled;
            RbWhatsApp.IsEnabled = _whatsAppEnabled;
            RbSms.IsEnabled = _smsEnabled;

            if (!_whatsAppEnabled && !_smsEnabled)
            {
                TxtChannelWarning.Text = "Sunucuda WhatsApp veya SMS yapılandırılmamış. Ayarları web panelinden yapın.";
                TxtChannelWarning.Visibility = Visibility.Visible;
            }
            else if (!_whatsAppEnabled)
            {
                // With WhatsApp off and SMS on, the selection moves to SMS so the checked button
                // is never a disabled one.
                RbSms.IsChecked = true;
            }
            else if (!_smsEnabled && RbSms.IsChecked == true)
            {
                // The selection moves away from SMS only when SMS is checked; an already checked
                // WhatsApp is left alone.
                RbWhatsApp.IsChecked = true;
            }
        }
        BtnSend.IsEnabled = _whatsAppEnabled || _smsEnabled;
    }

    private void ChannelChanged(object sender, RoutedEventArgs e) => UpdatePreview();

    private void MessageTypeChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();

    private void PreviewInputsChanged(object sender, RoutedEventArgs e) => UpdatePreview();

    private NotificationMessageType SelectedMessageType()
    {
        // If nothing is selected or the Tag is not a string, the result falls through to
        // DebtReminder.
        var tag = (CmbMessageType.SelectedItem as ComboBoxItem)?.Tag as string;
        return tag switch
        {
            "PaymentConfirmation" => NotificationMessageType.PaymentConfirmation,
            "InstallmentDueReminder" => NotificationMessageType.InstallmentDueReminder,
            _ => NotificationMessageType.DebtReminder
        };
    }

    /// <summary>
    /// Sunucudaki şablonlara birebir aynalamaz — gerçek metin sunucuda üretilir. Burada yalnızca
    /// operatöre "ne gideceğini" gösteren kaba bir özet gösterilir.
    /// </summary>
    private void UpdatePreview()
    {
        // Change handlers can fire while InitializeComponent is still building the controls, so
        // the preview waits until all four exist.
        if (TxtPreview is null || TxtAmount is null || DpDueDate is null || CmbMessageType is null) return;

        // Any state other than a checked SMS button shows WhatsApp, matching the channel choice in
        // BtnSend_Click.
        var channel = RbSms.IsChecked == true ? "SMS" : "WhatsApp";
        var typeLabel = SelectedMessageType() switch
        {
            NotificationMessageType.PaymentConfirmation => "Ödeme Teşekkürü",
            NotificationMessageType.InstallmentDueReminder => "Taksit Vadesi",
            _ => "Borç Hatırlatma"
        };

        var amountText = Services.AmountInput.TryParse(TxtAmount.Text, out var amt)
            ? amt.ToString("C2", CultureInfo.CurrentCulture)
            : "-";
        var dueText = DpDueDate.SelectedDate.HasValue ? DpDueDate.SelectedDate.Value.ToString("dd.MM.yyyy") : "-";

        TxtPreview.Text =
            $"[{channel} · {typeLabel}]\n" +
            $"Sayın {_customer.FullName}, tutar: {amountText}, vade: {dueText}.\n\n" +
            "(Gerçek mesaj metni sunucudaki şablona göre üretilir — bu yalnız bir önizlemedir.)";
    }

    private async void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        // An amount that cannot be parsed is sent as null instead of blocking the send, and a
        // missing due date is also sent as null.
        var amount = Services.AmountInput.TryParse(TxtAmount.Text, out var amt) ? amt : (decimal?)null;
        var dueDate = DpDueDate.SelectedDate.HasValue ? DateOnly.FromDateTime(DpDueDate.SelectedDate.Value) : (DateOnly?)null;
        var messageType = SelectedMessageType();

        BtnSend.IsEnabled = false;
        try
        {
            Guid? result = RbSms.IsChecked == true
                ? await _reminderService.SendSmsAsync(_customer.Id, messageType, amount, dueDate)
                : await _reminderService.SendWhatsAppAsync(_customer.Id, messageType, amount, dueDate);

            // A null id counts as failure, and the dialog stays open so the operator can try
            // again.
            if (result.HasValue)
            {
                _dialogService.ShowMessage("Gönderildi", "Hatırlatma başarıyla gönderildi.");
                DialogResult = true;
                Close();
            }
            else
            {
                _dialogService.ShowError("Hata", "Hatırlatma gönderilemedi. Sunucuya ulaşılamadı ya da istek reddedildi.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and shown, and the dialog stays open.
            Log.Error(ex, "Hatırlatma gönderilirken hata.");
            _dialogService.ShowError("Hata", $"Hatırlatma gönderilemedi: {ex.Message}");
        }
        finally
        {
            // The button is re-enabled from the capability flags, not set to true, so a dialog
            // with no usable channel keeps it off.
            BtnSend.IsEnabled = _whatsAppEnabled || _smsEnabled;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
}
