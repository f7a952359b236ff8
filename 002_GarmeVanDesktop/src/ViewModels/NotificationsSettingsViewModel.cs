/*
 * Shows whether reminder notifications are licensed and configured, and lists their delivery log.
 * The license check sets HasFeature. Only when it is true does LoadAsync query the reminder
 * service's capabilities, ask the service to refresh its logs, and then copy every log into Logs
 * through RefreshLogsAsync. Failures are logged as warnings and leave earlier values in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using Serilog;

namespace GarmeVan.Desktop.ViewModels;

public partial class NotificationsSettingsViewModel : ObservableObject
{
    private readonly IReminderService _reminderService;
    private readonly ILicenseService _licenseService;

    public ObservableCollection<NotificationLog> Logs { get; } = new();

    [ObservableProperty]
    private bool _hasFeature;

    [ObservableProperty]
    private bool _whatsAppConfigured;

    [ObservableProperty]
    private bool _smsConfigured;

    [ObservableProperty]
    private bool _isStatusKnown;

    [ObservableProperty]
    private bool _isBusy;

    public NotificationsSettingsViewModel(IReminderService reminderService, ILicenseService licenseService)
    {
        _reminderService = reminderService;
        _licenseService = licenseService;
        // True when either the WhatsApp or the SMS feature is licensed, so bindings have a value
        // before LoadAsync runs.
        HasFeature = _licenseService.HasFeature(ProFeature.WhatsApp) ||
                     _licenseService.HasFeature(ProFeature.SmsNotifications);
    }

    public async Task LoadAsync()
    {
        // Re-evaluated on each load to pick up license changes. Without either feature nothing is
        // queried, and the status flags and Logs keep their previous values.
        HasFeature = _licenseService.HasFeature(ProFeature.WhatsApp) ||
                     _licenseService.HasFeature(ProFeature.SmsNotifications);
        if (!HasFeature)
            return;

        IsBusy = true;
        try
        {
            var status = await _reminderService.GetCapabilitiesAsync();
            // A null capabilities result gives IsStatusKnown false, and the == true comparisons
            // turn both configured flags false instead of throwing.
            IsStatusKnown = status != null;
            WhatsAppConfigured = status?.WhatsAppEnabled == true;
            SmsConfigured = status?.SmsEnabled == true;

            // The service-side refresh is awaited before the log list is read.
            await _reminderService.RefreshLogsAsync();
            await RefreshLogsAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Bildirim durumu/geçmişi yüklenemedi.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshLogsAsync()
    {
        try
        {
            // Logs is cleared only after the fetch succeeds, so a failed fetch keeps the previous
            // list. Errors are caught here, so they never reach LoadAsync's handler.
            var logs = await _reminderService.GetAllLogsAsync();
            Logs.Clear();
            foreach (var log in logs)
                Logs.Add(log);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Bildirim geçmişi yüklenemedi.");
        }
    }
}
