/*
 * Reloads the admin panel from one server admin call and keeps its buttons in step with the busy
 * flag and the current selections. RefreshAsync sets _busy, either hands off to the devices
 * refresh or asks for "list" or "list-with-history", checks the reply with RequireSuccess, then
 * rebuilds each grid and picker and restores the earlier selection by id or login. Static helpers
 * read JSON fields leniently, map server codes to Polish labels, format dates and failure counts,
 * and escape CSV cells. UpdateButtons runs before and after every refresh, so controls stay
 * disabled while a request is in flight; the last helpers build shared layout pieces.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;

namespace PomocZdalna.Nauczyciel;

internal sealed partial class AdminPanelWindow : Window
{
    private async Task RefreshAsync()
    {
        // Returning while _busy is set stops refreshes from overlapping, and a hidden window is
        // not refreshed at all.
        if (_busy || !IsVisible) return;
        // _busy is set before the first await, so a second call made during the request returns at
        // the guard; the finally block always clears it.
        _busy = true; UpdateButtons();
        try
        {
            // The devices tab uses its own refresh path; the early return still runs the finally
            // block.
            if (_devicesTab?.IsSelected == true)
            {
                await RefreshDevicesAsync();
                return;
            }

            // Only the history tab requests the heavier "list-with-history" command, and only that
            // reply is read for "events".
            bool fullHistory = _historyTab?.IsSelected == true;
            // The document is disposed when the try block ends, so every row is built with ToArray
            // before then and holds no JsonElement afterwards.
            using var document = await TeacherAuthPreviewClient.SendAdminAsync(
                fullHistory ? "list-with-history" : "list");
            var root = RequireSuccess(document);
            // Selections are captured before ItemsSource is replaced, because the new rows are new
            // instances and can only be matched again by id or login.
            string? selectedPicker = (_organizationPicker.SelectedItem as OrganizationRow)?.Id;
            string? selectedManagerPicker = (_managerOrganizationPicker.SelectedItem as OrganizationRow)?.Id;
            string? selectedManagerLogin = (_managers.SelectedItem as ManagerRow)?.Login;
            string? selectedGrid = (_organizations.SelectedItem as OrganizationRow)?.Id;
            string? selectedInvitationId = (_invitations.SelectedItem as InvitationRow)?.Id;
            string? selectedAccountLogin = (_accounts.SelectedItem as AccountRow)?.Login;
            string? selectedAccountFilter = (_accountOrganizationFilter.SelectedItem as OrganizationFilter)?.Id;

            // GetProperty and GetInt32 throw if a required field is missing or has the wrong type,
            // which lands in the catch block. teamPrefixes ["A","B"] becomes "A, B", and a missing
            // or non-array value becomes "—".
            var organizations = root.GetProperty("organizations").EnumerateArray().Select(item =>
                new OrganizationRow(Read(item, "id"), DisplayOrganizationName(Read(item, "name")), Read(item, "prefix"), item.GetProperty("teacherCount").GetInt32(), item.GetProperty("activeInvites").GetInt32(), IsTrue(item, "isDisabled"), item.TryGetProperty("teamPrefixes", out var prefixes) && prefixes.ValueKind == JsonValueKind.Array ? string.Join(", ", prefixes.EnumerateArray().Select(prefix => prefix.GetString() ?? "")) : "—")).ToArray();
            _organizations.ItemsSource = organizations;
            _allOrganizations = organizations;
            _organizations.SelectedItem = organizations.FirstOrDefault(item => item.Id == selectedGrid);
            _managerOrganizationPicker.ItemsSource = organizations;
            // If the earlier organization is gone, the first organization that is not suspended is
            // chosen; with none left the selection is null.
            _managerOrganizationPicker.SelectedItem = organizations.FirstOrDefault(item => item.Id == selectedManagerPicker)
                ?? organizations.FirstOrDefault(item => !item.Zablokowana);
            var managers = root.GetProperty("managers").EnumerateArray().Select(item =>
                new ManagerRow(
                    Read(item, "id"),
                    Read(item, "login"),
                    Read(item, "firstName") + " " + Read(item, "lastName"),
                    DisplayOrganizationName(Read(item, "organization")),
                    Read(item, "organizationId"),
                    Read(item, "prefix"),
                    Read(item, "teamPrefix"),
                    item.GetProperty("teamCount").GetInt32(),
                    IsTrue(item, "isDisabled"))
            ).ToArray();
            // _allManagers must be assigned before the teacher, account and invitation rows are
            // built, because DisplayManagerName looks managers up in it.
            _allManagers = managers;
            // Whether this is the first load is captured before RefreshInviteManagerPicker runs,
            // along with the previous invite manager id.
            bool inviteManagerFirstLoad = _inviteManagerPicker.ItemsSource is null;
            string? previousInviteManager = (_inviteManagerPicker.SelectedItem as OrganizationFilter)?.Id;
            _organizationPicker.ItemsSource = organizations;
            _organizationPicker.SelectedItem = organizations.FirstOrDefault(item => item.Id == selectedPicker)
                ?? organizations.FirstOrDefault(item => !item.Zablokowana);
            RefreshInviteManagerPicker();
            // After the first load, a super admin's earlier choice is restored by id; if it no
            // longer exists the selection becomes null.
            if (_isSuperAdmin && !inviteManagerFirstLoad)
                _inviteManagerPicker.SelectedItem = (_inviteManagerPicker.ItemsSource as OrganizationFilter[])?.FirstOrDefault(item => item.Id == previousInviteManager);
            _managers.ItemsSource = managers;
            _managers.SelectedItem = managers.FirstOrDefault(item => item.Login == selectedManagerLogin);

            var teachers = root.GetProperty("teachers").EnumerateArray().Select(item =>
            {
                // A disabled account shows as suspended even if it is online, since disabled is
                // checked first.
                bool disabled = IsTrue(item, "isDisabled");
                bool online = IsTrue(item, "online");
                return new TeacherRow(
                    Read(item, "firstName") + " " + Read(item, "lastName"),
                    Read(item, "login"),
                    DisplayOrganizationName(Read(item, "organization")),
                    FormatDate(Read(item, "lastSeenUtc")),
                    disabled ? "Wstrzymany" : online ? "Online" : "Offline",
                    Failures(item.GetProperty("failedLogins24h").GetInt32()),
                    DisplayManagerName(item));
            }).ToArray();
            _teachers.ItemsSource = teachers;
            // The teachers array is read a second time to build the richer account rows used by
            // the filtered accounts grid.
            _allAccounts = root.GetProperty("teachers").EnumerateArray().Select(item => new AccountRow(
                Read(item, "login"),
                Read(item, "firstName"),
                Read(item, "lastName"),
                DisplayOrganizationName(Read(item, "organization")),
                Read(item, "organizationId"),
                FormatDate(Read(item, "lastSeenUtc")),
                FormatDate(Read(item, "createdAtUtc")),
                Failures(item.GetProperty("failedLogins24h").GetInt32()),
                IsTrue(item, "isAdmin"), IsTrue(item, "isManager"), IsTrue(item, "isIndividuallyDisabled"), IsTrue(item, "isDisabled"), DisplayManagerName(item),
                Read(item, "managerId"), Read(item, "id"))).ToArray();
            // The "*" entry comes first so filters[0] serves as the all-organizations fallback.
            var filters = new[] { new OrganizationFilter("*", "Wszystkie organizacje") }
                .Concat(organizations.Select(item => new OrganizationFilter(item.Id, item.Lista))).ToArray();
            _accountOrganizationFilter.ItemsSource = filters;
            _accountOrganizationFilter.SelectedItem = filters.FirstOrDefault(item => item.Id == selectedAccountFilter) ?? filters[0];
            // Filtering runs before the selection is restored, and the old account is reselected
            // only if it is still visible after filtering.
            FilterAccounts();
            _accounts.SelectedItem = _allAccounts.FirstOrDefault(item => item.Login == selectedAccountLogin && _accounts.Items.Contains(item));

            // Users who are not super admins see only invitations with the "teacher" role.
            var invitations = root.GetProperty("invitations").EnumerateArray()
                .Where(item => _isSuperAdmin || Read(item, "role") == "teacher").Select(item =>
                new InvitationRow(
                    Read(item, "id"),
                    DisplayOrganizationName(Read(item, "organization")),
                    FormatDate(Read(item, "expiresAtUtc"), true),
                    InvitationStatus(Read(item, "status")),
                    Read(item, "activationCode"),
                    IsTrue(item, "storedEncrypted"),
                    Read(item, "role"),
                    DisplayManagerName(item))).ToArray();
            _invitations.ItemsSource = invitations;
            _invitations.SelectedItem = invitations.FirstOrDefault(item => item.Id == selectedInvitationId);
            // Outside the history tab the events list is emptied and a hint replaces the count.
            _allEvents = fullHistory
                ? root.GetProperty("events").EnumerateArray().Select(ReadActivity).ToArray()
                : Array.Empty<ActivityRow>();
            if (fullHistory) RefreshHistoryFilters();
            else
            {
                _activities.ItemsSource = _allEvents;
                _historyCount.Text = "Otwórz historię lub kliknij Odśwież dane, aby pobrać pełny dziennik.";
            }

            // The online and suspended totals count rows by their Status label, so they depend on
            // the exact strings set when the teacher rows are built.
            if (_isSuperAdmin) _overview.Text = $"ORGANIZACJE: {organizations.Length}     •     METODYCY: {managers.Length}     •     NAUCZYCIELE: {teachers.Length}     •     ONLINE: {teachers.Count(item => item.Status == "Online")}     •     WSTRZYMANE: {teachers.Count(item => item.Status == "Wstrzymany")}";
            _status.Text = $"Dane odświeżone {DateTime.Now:HH:mm:ss} · Status online oparty na ostatnich 3 minutach";
        }
        catch (Exception error)
        {
            // On any failure the history is cleared, while the other grids keep their previous
            // contents. A message containing "Nieprawidłowa rejestracja" is shown as a sign that
            // the server lacks panel support.
            _allEvents = Array.Empty<ActivityRow>();
            _activities.ItemsSource = _allEvents;
            _historyCount.Text = "Nie udało się odczytać historii. Odśwież dane po aktualizacji serwera.";
            _status.Text = error.Message.Contains("Nieprawidłowa rejestracja", StringComparison.OrdinalIgnoreCase)
                ? "Serwer nie obsługuje jeszcze panelu. Najpierw zaktualizuj program serwera."
                : $"Błąd odczytu: {error.Message}";
        }
        finally { _busy = false; UpdateButtons(); }
    }

    /// <summary>
    /// Each control combines the busy flag, the super-admin role and the current selection.
    /// </summary>
    private void UpdateButtons()
    {
        _createInvite.IsEnabled = !_busy;
        _createManager.IsEnabled = !_busy && _isSuperAdmin;
        _changeManagerPrefix.IsEnabled = !_busy && _isSuperAdmin && _managers.SelectedItem is ManagerRow;
        _createOrganization.IsEnabled = !_busy && _isSuperAdmin;
        _refresh.IsEnabled = !_busy; _export.IsEnabled = !_busy;
        _revokeInvite.IsEnabled = !_busy && _invitations.SelectedItem is InvitationRow { Status: "Aktywny" };
        bool hasAccount = _accounts.SelectedItem is AccountRow;
        // Administrator accounts can be viewed and edited but not blocked or deleted here.
        bool accountIsManageable = _accounts.SelectedItem is AccountRow selectedAccount && !selectedAccount.Administrator;
        _accountDetails.IsEnabled = !_busy && hasAccount;
        _accountEdit.IsEnabled = !_busy && hasAccount;
        _accountBlock.IsEnabled = !_busy && accountIsManageable;
        _accountDelete.IsEnabled = !_busy && accountIsManageable;
        // The caption changes only while an account is selected; otherwise it keeps its last text.
        if (_accounts.SelectedItem is AccountRow toggleableAccount)
            _accountBlock.Content = toggleableAccount.ZablokowaneIndywidualnie ? "Przywróć konto" : "Zablokuj natychmiast";
        _deleteInvite.IsEnabled = !_busy && _invitations.SelectedItem is InvitationRow { Status: "Unieważniony" };
        _copySelectedInvite.IsEnabled = !_busy && _invitations.SelectedItem is InvitationRow { Status: "Aktywny" } row && !string.IsNullOrWhiteSpace(row.Kod);
        _toggleOrganization.IsEnabled = !_busy && _isSuperAdmin && _organizations.SelectedItem is OrganizationRow;
        if (_organizations.SelectedItem is OrganizationRow selected)
            _toggleOrganization.Content = selected.Zablokowana ? "Przywróć dostęp" : "Wstrzymaj dostęp";
    }

    /// <summary>
    /// Throws with the server's message, or a generic one if that is blank; RefreshAsync catches it
    /// and shows it in the status line.
    /// </summary>
    private static JsonElement RequireSuccess(JsonDocument document)
    {
        var root = document.RootElement;
        if (!IsTrue(root, "success"))
        {
            string message = Read(root, "message");
            throw new InvalidOperationException(!string.IsNullOrWhiteSpace(message) ? message : "Serwer odrzucił polecenie.");
        }
        return root;
    }

    /// <summary>
    /// Only a JSON true counts, so a string "true" or the number 1 reads as false.
    /// </summary>
    private static bool IsTrue(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Missing, null or non-string values all read as an empty string, so callers never see null.
    /// </summary>
    private static string Read(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// Case-insensitive match that rewrites one organization name to a fixed spelling; every other
    /// name passes through unchanged.
    /// </summary>
    private static string DisplayOrganizationName(string name) => string.Equals(name, "DraraTor", StringComparison.OrdinalIgnoreCase) ? "DraraTor" : name;
    /// <summary>
    /// Order of lookup: explicit managerName first, then a match in _allManagers by id or login.
    /// With neither id nor login it returns empty, and with ids that match nothing it returns
    /// "Nieustalony".
    /// </summary>
    private string DisplayManagerName(JsonElement item)
    {
        string name = Read(item, "managerName");
        if (name.Length > 0) return name;
        string id = Read(item, "managerId");
        string login = Read(item, "managerLogin");
        if (id.Length == 0 && login.Length == 0) return string.Empty;
        ManagerRow? manager = _allManagers.FirstOrDefault(manager =>
            id.Length > 0 && manager.Id == id || login.Length > 0 && manager.Login == login);
        return manager?.Nauczyciel ?? "Nieustalony";
    }
    /// <summary>
    /// Parses with the current culture and shows local time. An unparsable value gives "Bez
    /// terminu" when unlimited is set (used for expiry), otherwise "—".
    /// </summary>
    private static string FormatDate(string value, bool unlimited = false) => DateTimeOffset.TryParse(value, out var date) ? date.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : unlimited ? "Bez terminu" : "—";
    /// <summary>
    /// For example, 0 gives "—", 2 gives "2" and 5 gives "UWAGA: 5".
    /// </summary>
    private static string Failures(int value) => value <= 0 ? "—" : value < 3 ? value.ToString() : $"UWAGA: {value}";
    /// <summary>
    /// Unknown status codes are shown as received.
    /// </summary>
    private static string InvitationStatus(string value) => value switch { "active" => "Aktywny", "used" => "Wykorzystany", "revoked" => "Unieważniony", "expired" => "Wygasły", _ => value };
    /// <summary>
    /// Unknown event types fall through and are shown raw.
    /// </summary>
    private static string EventLabel(string value) => value switch { "account-activated" => "Utworzono konto", "login-success" => "Logowanie poprawne", "login-failed" => "Niepoprawne logowanie", "device-first-approved" => "Pierwsze urządzenie zatwierdzone", "device-requested" => "Wniosek nowego urządzenia", "device-approved" => "Zatwierdzono urządzenie", "device-rejected" => "Odrzucono urządzenie", "device-revoked" => "Cofnięto dostęp urządzenia", "device-replaced" => "Zastąpiono urządzenie", "device-limit-changed" => "Zmieniono limit urządzeń", "device-reopened" => "Przywrócono wniosek urządzenia", "local-attempts-unlocked" => "Zdjęto blokady prób lokalnie", "device-local-recovery" => "Odzyskiwanie urządzenia administratora", "login-attempts-blocked" => "Blokada prób logowania (60 min)", "code-attempts-blocked" => "Blokada prób kodów (60 min)", "account-attempts-unlocked" => "Zdjęto blokadę prób konta", "ip-attempts-unlocked" => "Zdjęto blokadę prób IP", "student-connection-started" => "Połączenie z uczniem", "invite-created" => "Wygenerowano kod", "manager-invite-created" => "Wygenerowano kod metodyka", "invite-created-for-team" => "Wygenerowano kod dla zespołu", "account-manager-changed" => "Zmieniono przypisanego metodyka", "manager-prefix-changed" => "Zmieniono przedrostek metodyka", "invite-revoked" => "Unieważniono kod", "invite-deleted" => "Usunięto unieważniony kod", "organization-created" => "Utworzono organizację", "organization-suspended" => "Wstrzymano organizację", "organization-enabled" => "Przywrócono organizację", "account-updated" => "Zmieniono dane konta", "account-disabled" => "Zablokowano konto", "account-enabled" => "Przywrócono konto", "account-deleted" => "Usunięto konto", _ => value };
    /// <summary>
    /// A cell whose first non-blank character is =, +, - or @ gets a leading apostrophe so
    /// spreadsheets read it as text. Then quotes are doubled and the value is wrapped, e.g.
    /// =SUM(A1) becomes "'=SUM(A1)" and a"b becomes "a""b".
    /// </summary>
    private static string Csv(string value)
    {
        var safeStart = value.TrimStart();
        if (safeStart.Length > 0 && "=+-@".Contains(safeStart[0]))
            value = "'" + value;
        return $"\"{value.Replace("\"", "\"\"")}\"";
    }
    /// <summary>
    /// Two auto-height rows for headers or toolbars, then a star row that takes the remaining
    /// height.
    /// </summary>
    private static Grid ThreeRows() { var grid = new Grid { Margin = new Thickness(13) }; grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) }); return grid; }
    private static UIElement TabContent(UIElement child) => new Border { Padding = new Thickness(12), Child = child };
    private static TextBlock Label(string text) => new() { Text = text, Foreground = Brush("#CBD5E1"), Margin = new Thickness(10,0,9,0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The placeholder is written into Text itself, so it is the box's starting value rather than a
    /// hint.
    /// </summary>
    private static TextBox NewTextBox(double width, string placeholder) => new() { Width = width, Height = 35, Text = placeholder, Background = Brush("#22334A"), Foreground = WpfBrushes.White, BorderBrush = Brush("#52647C"), BorderThickness = new Thickness(1), Padding = new Thickness(9,6,9,5), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13, Margin = new Thickness(0,0,5,0) };
}
