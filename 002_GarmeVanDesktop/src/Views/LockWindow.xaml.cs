/*
 * Lock screen that must be passed to unlock the application. On load it shows the business name,
 * reads the lock mode from the authentication service, starts Caps Lock polling and checks for an
 * active lockout. Each login attempt validates the typed secret and writes an audit entry. A
 * success unlocks the lock service and closes the window; a failure clears the fields and rechecks
 * the lockout. The mode string, the remaining-lockout counter and the attempt-in-progress flag are
 * shared by the load, timer, click and key handlers.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Views;

public partial class LockWindow : Window
{
    private readonly IAuthenticationService _authService;
    private readonly ISettingsService _settingsService;
    private readonly DispatcherTimer _capsLockTimer;
    private readonly DispatcherTimer _lockoutCountdownTimer;
    /// <summary>
    /// Stays "None" until Window_Loaded reads the real mode, so the digit filter and Caps Lock
    /// warning do nothing before that.
    /// </summary>
    private string _lockMode = "None";
    /// <summary>
    /// A value of zero or less means no lockout. It is set by CheckLockoutStateAsync, counted down
    /// once per second, and read after each attempt to decide whether the login button is
    /// re-enabled.
    /// </summary>
    private int _remainingLockoutSeconds = 0;
    /// <summary>
    /// Guards against overlapping validations when the button click and the Enter key both start an
    /// attempt.
    /// </summary>
    private bool _isLoginAttemptRunning;
    /// <summary>
    /// Lets the change handlers tell a programmatic clear after a failed attempt apart from user
    /// typing, which hides the error text.
    /// </summary>
    private bool _isClearing;

    public LockWindow()
    {
        InitializeComponent();

        // GetRequiredService throws if the service is not registered, so a missing registration
        // fails in the constructor.
        _authService = App.Services.GetRequiredService<IAuthenticationService>();
        _settingsService = App.Services.GetRequiredService<ISettingsService>();

        ShowInTaskbar = true;
        
        _capsLockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _capsLockTimer.Tick += CapsLockTimer_Tick;
        
        _lockoutCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _lockoutCountdownTimer.Tick += LockoutCountdownTimer_Tick;

        // Both timers are stopped on unload so they stop ticking once the window leaves the visual
        // tree.
        Unloaded += (s, e) =>
        {
            _capsLockTimer.Stop();
            _lockoutCountdownTimer.Stop();
        };
    }

    /// <summary>
    /// The lock mode is read before the Caps Lock timer starts, so the first tick already checks
    /// the real mode. The lockout check runs before focusing, so a disabled field is not focused by
    /// mistake. If the profile lookup fails or returns null, a fixed fallback name is shown and the
    /// rest of loading still runs.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // 1. İşletme Adını Çek
        try
        {
            var profile = await _settingsService.GetBusinessProfileAsync();
            if (profile != null)
            {
                TxtBusinessName.Text = profile.BusinessName;
            }
            else
            {
                TxtBusinessName.Text = "Veresiye Pro";
            }
        }
        catch (Exception exProfile)
        {
            Log.Warning(exProfile, "İşletme adı alınamadı.");
            TxtBusinessName.Text = "Veresiye Pro";
        }

        // 2. Kilit Ekranı Konfigürasyonu (PIN / Şifre ayrımı)
        _lockMode = await _authService.GetLockModeAsync();
        // Any mode other than "Pin", including "None", gets the password wording.
        if (_lockMode == "Pin")
        {
            TxtPromptText.Text = "Lütfen 4-6 Haneli PIN Kodunu Girin";
            ChkShowPassword.Content = "PIN Kodunu Göster";
        }
        else
        {
            TxtPromptText.Text = "Lütfen Giriş Parolasını Girin";
            ChkShowPassword.Content = "Parolayı Göster";
        }

        // 3. Caps Lock takibini başlat
        _capsLockTimer.Start();

        // 4. Kilit yaptırımı kontrolü
        await CheckLockoutStateAsync();
        
        // Odak ver
        FocusInput();
    }

    /// <summary>
    /// Only one of the two fields is visible at a time, as chosen by the show-password checkbox, so
    /// focus goes to that one.
    /// </summary>
    private void FocusInput()
    {
        if (TxtPasswordPlain.Visibility == Visibility.Visible)
        {
            TxtPasswordPlain.Focus();
        }
        else
        {
            TxtPassword.Focus();
        }
    }

    /// <summary>
    /// A future lock time disables input, shows the countdown message and starts the one-second
    /// timer. A missing or past time re-enables input, hides the error and stops the timer, so a
    /// caller that wants an error shown must set it after this call.
    /// </summary>
    private async Task CheckLockoutStateAsync()
    {
        var lockedUntil = await _authService.GetLockedUntilAsync();
        if (lockedUntil.HasValue && lockedUntil.Value > DateTimeOffset.UtcNow)
        {
            // Rounds up to whole seconds, e.g. 29.8 s left gives 30, so any remaining fraction
            // keeps the countdown running.
            _remainingLockoutSeconds = (int)Math.Ceiling((lockedUntil.Value - DateTimeOffset.UtcNow).TotalSeconds);
            if (_remainingLockoutSeconds > 0)
            {
                EnableInput(false);
                TxtError.Visibility = Visibility.Visible;
                TxtError.Text = $"Çok fazla hatalı giriş denemesi! Lütfen bekleyin. Kalan süre: {_remainingLockoutSeconds} saniye";
                _lockoutCountdownTimer.Start();
            }
        }
        else
        {
            EnableInput(true);
            TxtError.Visibility = Visibility.Collapsed;
            _lockoutCountdownTimer.Stop();
        }
    }

    /// <summary>
    /// The fields, button and checkbox are switched together, so no way of entering or submitting a
    /// secret stays active during a lockout.
    /// </summary>
    private void EnableInput(bool enable)
    {
        TxtPassword.IsEnabled = enable;
        TxtPasswordPlain.IsEnabled = enable;
        BtnLogin.IsEnabled = enable;
        ChkShowPassword.IsEnabled = enable;
    }

    /// <summary>
    /// Polled every 500 ms. The warning appears only in "Password" mode, and any exception from the
    /// keyboard query simply hides it.
    /// </summary>
    private void CapsLockTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            bool isCapsLockOn = Keyboard.IsKeyToggled(Key.CapsLock);
            // PIN mode accepts only digits, so Caps Lock does not matter there.
            TxtCapsLockWarning.Visibility = (isCapsLockOn && _lockMode == "Password") 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }
        catch
        {
            TxtCapsLockWarning.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Example: 30 seconds remaining takes 30 ticks to reach zero. At zero the service is queried
    /// again instead of assuming the lockout is over, so a lock time that was extended still holds.
    /// </summary>
    private async void LockoutCountdownTimer_Tick(object? sender, EventArgs e)
    {
        _remainingLockoutSeconds--;
        if (_remainingLockoutSeconds <= 0)
        {
            _lockoutCountdownTimer.Stop();
            await CheckLockoutStateAsync();
            FocusInput();
        }
        else
        {
            TxtError.Text = $"Çok fazla hatalı giriş denemesi! Lütfen bekleyin. Kalan süre: {_remainingLockoutSeconds} saniye";
        }
    }

    /// <summary>
    /// Disables the button for the whole attempt. Errors thrown during validation are logged and
    /// shown as a generic message.
    /// </summary>
    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        if (_isLoginAttemptRunning)
            return;

        _isLoginAttemptRunning = true;
        BtnLogin.IsEnabled = false;

        try
        {
            await AttemptLoginAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Kilit ekranı doğrulaması sırasında hata oluştu.");
            TxtError.Text = "Giriş doğrulanamadı. Lütfen tekrar deneyin.";
            TxtError.Visibility = Visibility.Visible;
        }
        finally
        {
            _isLoginAttemptRunning = false;
            // After a successful unlock the window has closed, so its controls are no longer
            // touched.
            if (IsLoaded)
            {
                // The button stays disabled if the failed attempt triggered a lockout.
                BtnLogin.IsEnabled = _remainingLockoutSeconds <= 0;
            }
        }
    }

    private async Task AttemptLoginAsync()
    {
        // The two fields are synced only when the checkbox toggles, so the visible one holds the
        // current input.
        string pass = TxtPasswordPlain.Visibility == Visibility.Visible 
            ? TxtPasswordPlain.Text 
            : TxtPassword.Password;

        TxtError.Visibility = Visibility.Collapsed;

        bool isValid = await _authService.ValidatePasswordOrPinAsync(pass);
        if (isValid)
        {
            Log.Information("Kilit açma başarılı. Kilit ekranı kapatılıyor.");
            _capsLockTimer.Stop();
            _lockoutCountdownTimer.Stop();

            // DB Audit Log entegrasyonu
            var auditService = App.Services.GetService<IAuditService>();
            if (auditService != null)
            {
                await auditService.LogActionAsync("LoginSuccess", "AppUser", Guid.Empty, "Uygulama kilidi başarıyla açıldı.");
            }

            var lockService = App.Services.GetService<IApplicationLockService>();
            // The unlock call is also skipped when no lock service is registered.
            lockService?.Unlock();
            
            try
            {
                // Setting DialogResult throws when the window was not opened with ShowDialog. The
                // exception is swallowed so that Close still runs either way.
                DialogResult = true;
            }
            catch { }
            Close();
        }
        else
        {
            // The failure count is read after validation, so it includes this attempt as the
            // service recorded it.
            int failedCount = await _authService.GetFailedLoginCountAsync();
            Log.Warning("Kilit açma başarısız. Toplam başarısız deneme: {FailedCount}", failedCount);

            // DB Audit Log entegrasyonu
            var auditService = App.Services.GetService<IAuditService>();
            if (auditService != null)
            {
                await auditService.LogActionAsync("FailedLoginAttempt", "AppUser", Guid.Empty, $"Hatalı kilit açma denemesi. Toplam başarısız deneme: {failedCount}");
            }
            
            // The flag is reset in finally, so an exception while clearing cannot leave the change
            // handlers permanently ignoring user edits.
            _isClearing = true;
            try
            {
                TxtPassword.Clear();
                TxtPasswordPlain.Clear();
            }
            finally
            {
                _isClearing = false;
            }
            FocusInput();
            
            // Kilit durumunu yeniden sorgula ve UI güncelle
            await CheckLockoutStateAsync();
            
            // This runs after CheckLockoutStateAsync because that method hides the error when no
            // lockout is active. The wrong-secret message therefore shows only when no lockout
            // countdown took over the error text.
            if (_remainingLockoutSeconds <= 0)
            {
                TxtError.Text = _lockMode == "Pin" ? "Hatalı PIN kodu! Lütfen tekrar deneyin." : "Hatalı parola! Lütfen tekrar deneyin.";
                TxtError.Visibility = Visibility.Visible;
            }
        }
    }

    private void TxtPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (!_isClearing) TxtError.Visibility = Visibility.Collapsed;
    }

    private void TxtPasswordPlain_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isClearing) TxtError.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The BtnLogin.IsEnabled check makes Enter do nothing during a lockout or while an attempt is
    /// running, matching the button path.
    /// </summary>
    private async void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (!_isLoginAttemptRunning && BtnLogin.IsEnabled)
            {
                _isLoginAttemptRunning = true;
                BtnLogin.IsEnabled = false;
                try
                {
                    await AttemptLoginAsync();
                }
                finally
                {
                    _isLoginAttemptRunning = false;
                    if (IsLoaded)
                    {
                        BtnLogin.IsEnabled = _remainingLockoutSeconds <= 0;
                    }
                }
            }
        }
    }

    private void TxtPassword_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Eğer PIN moduysa sadece rakamlara izin ver
        if (_lockMode == "Pin")
        {
            // Only the last character of the composed text is checked. For example, "a" is
            // rejected and "5" is accepted when in PIN mode.
            e.Handled = !char.IsDigit(e.Text, e.Text.Length - 1);
        }
    }

    private void ChkShowPassword_Checked(object sender, RoutedEventArgs e)
    {
        // Copies the hidden secret into the plain box so the switch keeps what was typed.
        TxtPasswordPlain.Text = TxtPassword.Password;
        TxtPassword.Visibility = Visibility.Collapsed;
        TxtPasswordPlain.Visibility = Visibility.Visible;
        TxtPasswordPlain.Focus();
    }

    private void ChkShowPassword_Unchecked(object sender, RoutedEventArgs e)
    {
        // Copies the text back so validation reads the same value after the box is hidden again.
        TxtPassword.Password = TxtPasswordPlain.Text;
        TxtPasswordPlain.Visibility = Visibility.Collapsed;
        TxtPassword.Visibility = Visibility.Visible;
        TxtPassword.Focus();
    }

    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        // Shuts down the whole application rather than just closing this window.
        System.Windows.Application.Current.Shutdown();
    }
}
