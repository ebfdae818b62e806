/*
 * Runs a WPF window with two tabs: one signs in an existing teacher and one activates a new
 * account. Edits to the activation fields re-run local validation. Edits to the login or code also
 * start a server check of whether the login is free. That check waits 500 ms and is cancelled by
 * the next edit or by closing the window; a result is applied only if its check is still current.
 * The _busy flag brackets each server call and blocks tab switches, new checks and repeated
 * clicks. On a confirmed session the main teacher window replaces this one, and after close the
 * _closed flag stops resumed handlers from touching the UI.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PomocZdalna.Nauczyciel;
/// <summary>
/// Window for teacher sign-in and account activation.
/// </summary>
public partial class AuthPreviewWindow : Window
{
    private readonly Brush _validationError = new SolidColorBrush(Color.FromRgb(255, 129, 129));
    private readonly Brush _validationOk = new SolidColorBrush(Color.FromRgb(74, 222, 128));
    /// <summary>
    /// OnClosed cancels and disposes this source, and every server call and login check uses its
    /// token or a source linked to it.
    /// </summary>
    private readonly CancellationTokenSource _windowCts = new();
    private readonly Brush _selectedTab = new SolidColorBrush(Color.FromRgb(22, 100, 188));
    private readonly Brush _unselectedTab = new SolidColorBrush(Color.FromRgb(53, 64, 80));
    /// <summary>
    /// Changed only through SetBusy around server calls; while it is true, tab switches and new
    /// login checks return early and the activation button stays disabled.
    /// </summary>
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Source of the login check currently running, or null when none runs; a newer check replaces
    /// it, which lets an older finishing check see that it is stale.
    /// </summary>
    private CancellationTokenSource? _loginCheckCts;
    /// <summary>
    /// True only after the server reports the current login as free for the current code; any edit
    /// to either field or a switch to the sign-in tab resets it.
    /// </summary>
    private bool _loginAvailable;
    /// <summary>
    /// Konstruktor klasy <c>AuthPreviewWindow</c>.
    /// </summary>
    public AuthPreviewWindow()
    {
        InitializeComponent();
        // Only the login and code fields start a server check, because availability is queried
        // with both; the name and password fields only re-run local validation.
        ActivateLoginTextBox.TextChanged += (_, _) => StartLoginCheck();
        ActivationCodeTextBox.TextChanged += (_, _) => StartLoginCheck();
        FirstNameTextBox.TextChanged += (_, _) => ValidateActivationForm();
        LastNameTextBox.TextChanged += (_, _) => ValidateActivationForm();
        ActivatePasswordBox.PasswordChanged += (_, _) => ValidateActivationForm();
        RepeatPasswordBox.PasswordChanged += (_, _) => ValidateActivationForm();
        ShowLogin();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before cancelling, so handlers resuming after their awaits see the window as closed
        // and skip UI updates.
        _closed = true;
        _loginCheckCts?.Cancel();
        _windowCts.Cancel();
        _windowCts.Dispose();
        base.OnClosed(e);
    }

    private void LoginTabButton_Click(object sender, RoutedEventArgs e) => ShowLogin();
    private void ActivateTabButton_Click(object sender, RoutedEventArgs e) => ShowActivation();
    private void ShowLogin()
    {
        if (_busy)
            return;
        // Leaving the activation tab drops any pending check and its result; ShowActivation starts
        // a fresh check on return.
        _loginCheckCts?.Cancel();
        _loginAvailable = false;
        LoginPanel.Visibility = Visibility.Visible;
        ActivatePanel.Visibility = Visibility.Collapsed;
        LoginTabButton.Background = _selectedTab;
        ActivateTabButton.Background = _unselectedTab;
        StatusTextBlock.Text = "";
        LoginTextBox.Focus();
    }

    private void ShowActivation()
    {
        if (_busy)
            return;
        LoginPanel.Visibility = Visibility.Collapsed;
        ActivatePanel.Visibility = Visibility.Visible;
        LoginTabButton.Background = _unselectedTab;
        ActivateTabButton.Background = _selectedTab;
        StatusTextBlock.Text = "";
        ActivationCodeTextBox.Focus();
        // Rechecks a login and code that were typed before the tab was hidden.
        StartLoginCheck();
    }

    private static bool ValidLogin(string login)
    {
        // Accepts only lowercase letters, so callers lowercase first: "Jan.K" becomes "jan.k" and
        // passes, while "ab" fails on length.
        return login.Length is >= 3 and <= 32
            && login.All(ch => (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch is '-' or '.' or '_');
    }

    private static bool ValidCode(string code)
    {
        // A code has two or three dash-separated parts: 2–6 uppercase letters, an optional middle
        // part of 2–6 uppercase letters or digits, then exactly 32 hex digits. "AB-" followed by
        // 32 hex digits passes, and a fourth part is rejected.
        string[] parts = code.Split('-');
        if (parts.Length is not 2 and not 3)
            return false;
        if (parts[0].Length is < 2 or > 6 || !parts[0].All(ch => ch is >= 'A' and <= 'Z'))
            return false;
        if (parts.Length == 3)
        {
            if (parts[1].Length is < 2 or > 6 || !parts[1].All(ch => (ch is >= 'A' and <= 'Z') || (ch is >= '0' and <= '9')))
                return false;
        }
        return parts[^1].Length == 32 && parts[^1].All(Uri.IsHexDigit);
    }

    private static bool ValidName(string name)
    {
        // char.IsLetter accepts letters of any alphabet, including accented ones, so a name like
        // "Anna-Maria" is valid.
        return name.Length is >= 2 and <= 64
            && name.All(ch => char.IsLetter(ch) || ch is ' ' or '-' or '\'');
    }

    private void ValidateActivationForm()
    {
        string password = ActivatePasswordBox.Password;
        string repeat = RepeatPasswordBox.Password;
        // A 4-character password shows "(4/6)"; the messages only inform, and the enabled state is
        // worked out separately below.
        PasswordValidationText.Text = password.Length < 6
            ? $"Hasło musi mieć minimum 6 znaków ({password.Length}/6)."
            : "";
        RepeatValidationText.Text = repeat.Length == 0
            ? "Powtórz hasło."
            : password != repeat
                ? "Hasła nie są identyczne."
                : "";
        // Depends on _loginAvailable, so the button stays disabled until the server has confirmed
        // the login, even when every local rule passes.
        ActivateButton.IsEnabled = !_busy
            && _loginAvailable
            && password.Length >= 6
            && password == repeat
            && ValidName(FirstNameTextBox.Text.Trim())
            && ValidName(LastNameTextBox.Text.Trim())
            && ValidLogin(ActivateLoginTextBox.Text.Trim().ToLowerInvariant())
            && ValidCode(ActivationCodeTextBox.Text.Trim().ToUpperInvariant());
    }

    private async void StartLoginCheck()
    {
        // Cancels the previous check and clears availability before any early return, so each edit
        // invalidates an earlier result even if the new input is invalid.
        _loginCheckCts?.Cancel();
        _loginAvailable = false;
        LoginValidationText.Foreground = _validationError;
        ValidateActivationForm();
        if (_closed || _busy || ActivatePanel.Visibility != Visibility.Visible)
            return;

        string login = ActivateLoginTextBox.Text.Trim().ToLowerInvariant();
        string code = ActivationCodeTextBox.Text.Trim().ToUpperInvariant();
        if (!ValidLogin(login))
        {
            LoginValidationText.Text = "Login: 3–32 znaki (litery A–Z, cyfry, kropka, - lub _).";
            return;
        }
        if (!ValidCode(code))
        {
            LoginValidationText.Text = "Wprowadź pełny kod aktywacyjny, aby sprawdzić login.";
            return;
        }

        // Linked to the window token, so it is cancelled either by the next StartLoginCheck or by
        // closing the window.
        CancellationTokenSource check = CancellationTokenSource.CreateLinkedTokenSource(_windowCts.Token);
        _loginCheckCts = check;
        LoginValidationText.Foreground = Brushes.LightGray;
        LoginValidationText.Text = "Sprawdzanie dostępności loginu…";
        try
        {
            // Acts as a debounce: each keystroke cancels this delay, so the server is queried only
            // after typing pauses for 500 ms.
            await Task.Delay(500, check.Token);
            (bool? available, string message) = await TeacherAuthPreviewClient.CheckLoginAsync(code, login, check.Token);
            // A check that has been superseded must not overwrite the state set by the newer one.
            if (_closed || check.IsCancellationRequested || !ReferenceEquals(_loginCheckCts, check))
                return;
            // A null result means the server gave no verdict; its message is shown, and the login
            // counts as unavailable.
            _loginAvailable = available == true;
            LoginValidationText.Foreground = _loginAvailable ? _validationOk : _validationError;
            LoginValidationText.Text = available == true ? "Login dostępny." : available == false
                ? "Ten login jest już zajęty."
                : message;
        }
        catch (OperationCanceledException) when (check.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Errors are shown only for the check that is still current and not cancelled.
            if (!_closed && !check.IsCancellationRequested && ReferenceEquals(_loginCheckCts, check))
            {
                LoginValidationText.Foreground = _validationError;
                LoginValidationText.Text = "Nie udało się sprawdzić loginu. Zmień login lub spróbuj ponownie.";
            }
        }
        finally
        {
            // A newer check may already own the field, so it is cleared only if it still holds
            // this source; validation then re-runs with the final _loginAvailable.
            if (ReferenceEquals(_loginCheckCts, check))
                _loginCheckCts = null;
            check.Dispose();
            if (!_closed)
                ValidateActivationForm();
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        string login = LoginTextBox.Text.Trim();
        string password = LoginPasswordBox.Password;
        if (login.Length == 0 || password.Length == 0)
        {
            StatusTextBlock.Text = "Wprowadź login i hasło.";
            return;
        }

        SetBusy(true, "Sprawdzanie konta na serwerze...");
        try
        {
            TeacherAuthPreviewResult result = await TeacherAuthPreviewClient.LoginAsync(login, password, _windowCts.Token);
            if (_closed) return;
            // The password is cleared after every server response, success or failure.
            LoginPasswordBox.Clear();
            if (!result.Success)
            {
                StatusTextBlock.Text = result.Message;
                return;
            }
            // If the session is not confirmed, OpenTeacherPanel throws, and the general catch
            // below logs it and shows the connection message.
            OpenTeacherPanel(result);
        }
        catch (OperationCanceledException) when (_closed)
        {
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            PomocZdalna.Diagnostics.AppLogger.Warning("auth-preview", "Nie udało się połączyć z usługą logowania.", new { Type = ex.GetType().Name });
            StatusTextBlock.Text = "Brak połączenia z serwerem logowania. Sprawdź internet lub skontaktuj się z administratorem.";
        }
        finally
        {
            // On success the window is already closed by OpenTeacherPanel, so SetBusy is skipped.
            if (!_closed)
                SetBusy(false);
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the enable conditions in case state changed before the click was handled.
        if (_busy || !_loginAvailable || !ActivateButton.IsEnabled) return;

        // Code and login are normalized as in the availability check, so the checked login is the
        // one that is activated.
        string code = ActivationCodeTextBox.Text.Trim().ToUpperInvariant();
        string firstName = FirstNameTextBox.Text.Trim();
        string lastName = LastNameTextBox.Text.Trim();
        string login = ActivateLoginTextBox.Text.Trim().ToLowerInvariant();
        string password = ActivatePasswordBox.Password;
        string repeat = RepeatPasswordBox.Password;

        if (code.Length == 0
            || firstName.Length < 2
            || lastName.Length < 2
            || login.Length < 3
            || password.Length < 6)
        {
            StatusTextBlock.Text = "Uzupełnij kod, imię, nazwisko, login (min. 3 znaki) i hasło (min. 6 znaków).";
            return;
        }
        // Ordinal comparison, so passwords differing only in case or culture-equivalent characters
        // do not match.
        if (!string.Equals(password, repeat, StringComparison.Ordinal))
        {
            StatusTextBlock.Text = "Hasła nie są identyczne.";
            return;
        }

        // A modal confirmation owned by this window; any result other than true returns to the
        // form without a server call.
        var confirmation = new AccountConfirmationWindow(firstName, lastName, login)
        {
            Owner = this
        };
        if (confirmation.ShowDialog() != true)
        {
            StatusTextBlock.Text = "Wrócono do formularza. Możesz poprawić podane dane.";
            return;
        }

        SetBusy(true, "Aktywowanie konta na serwerze...");
        try
        {
            TeacherAuthPreviewResult result = await TeacherAuthPreviewClient.ActivateAsync(
                code, firstName, lastName, login, password, _windowCts.Token);
            if (_closed) return;
            ActivatePasswordBox.Clear();
            RepeatPasswordBox.Clear();
            if (!result.Success)
            {
                // Matches the server message case-insensitively; marking the login taken keeps the
                // button disabled once SetBusy(false) re-validates.
                if (result.Message.Contains("login jest już zajęty", StringComparison.OrdinalIgnoreCase))
                {
                    _loginAvailable = false;
                    LoginValidationText.Foreground = _validationError;
                    LoginValidationText.Text = "Ten login jest już zajęty.";
                }
                StatusTextBlock.Text = result.Message;
                return;
            }
            OpenTeacherPanel(result);
        }
        catch (OperationCanceledException) when (_closed)
        {
        }
        catch (Exception ex)
        {
            PomocZdalna.Diagnostics.AppLogger.Warning("auth-preview", "Nie udało się aktywować konta.", new { Type = ex.GetType().Name });
            StatusTextBlock.Text = "Nie udało się aktywować konta. Sprawdź serwer i spróbuj ponownie.";
        }
        finally
        {
            if (!_closed)
                SetBusy(false);
        }
    }

    private void SetBusy(bool busy, string? status = null)
    {
        // _busy is set before ValidateActivationForm runs, so the activation button reflects the
        // new state.
        _busy = busy;
        LoginButton.IsEnabled = !busy;
        ActivatePanel.IsEnabled = !busy;
        LoginPanel.IsEnabled = !busy;
        ValidateActivationForm();
        LoginTabButton.IsEnabled = !busy;
        ActivateTabButton.IsEnabled = !busy;
        if (status is not null)
            StatusTextBlock.Text = status;
    }

    /// <summary>Zamienia podgląd na pełne okno pracy — tylko po polu Success z serwera.</summary>
    private void OpenTeacherPanel(TeacherAuthPreviewResult result)
    {
        // A session is accepted only with Success, a non-blank token and an expiry still in the
        // future.
        if (!result.Success
            || string.IsNullOrWhiteSpace(result.SessionToken)
            || result.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Serwer nie potwierdzil sesji konta.");
        TeacherAuthPreviewClient.RememberAuthenticatedSession(result);
        PomocZdalna.Diagnostics.AppLogger.Info(
            "auth-preview",
            "Nauczyciel otworzyl panel po zalogowaniu.",
            new { SignalingMode = "ui-and-signaling" });
        // The panel becomes the application's main window and is shown before this window closes.
        var panel = new MainWindowNauczyciel();
        Application.Current.MainWindow = panel;
        panel.Show();
        Close();
    }
}
