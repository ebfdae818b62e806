/*
 * Builds the device section of the admin window and sends the admin requests for devices, account
 * limits, account blocks and IP blocks. CreateDevicesTab puts sub-tabs into a TabControl; each one
 * is a grid with a help note and a bar of buttons. The buttons call DeviceActionAsync or
 * DeviceAccountActionAsync, which read the selected row, may ask for confirmation, and pass the
 * values to RunDeviceActionAsync. That method sends one request inside WithBusyAsync and then
 * calls RefreshDevicesAsync, which reloads all three grids from one "devices-list" response and
 * restores the previous selections. The _busy flag, the three grids, _deviceLimit and _status are
 * shared by all of these methods.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PomocZdalna.Nauczyciel
{
    internal sealed partial class AdminPanelWindow : Window
    {
        private UIElement CreateDevicesTab()
        {
            // The help note and the button bar are docked to the top. The table is added last, so
            // the DockPanel's default last-child fill gives it the remaining space.
            UIElement Section(DataGrid table, string help, params UIElement[] controls)
            {
                var panel = new DockPanel { Margin = new Thickness(10) };
                var note = new TextBlock { Text = help, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10) };
                DockPanel.SetDock(note, Dock.Top);
                panel.Children.Add(note);
                var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
                foreach (UIElement control in controls)
                {
                    // This margin replaces any margin NewButton set. Controls that are not
                    // FrameworkElements are added with no margin change.
                    if (control is FrameworkElement element) element.Margin = new Thickness(0, 0, 5, 5);
                    bar.Children.Add(control);
                }
                DockPanel.SetDock(bar, Dock.Top);
                panel.Children.Add(bar);
                panel.Children.Add(table);
                return panel;
            }
            Button Action(string caption, string color, Func<Task> click)
            {
                var button = NewButton(caption, color);
                // Clicks made while another request is running are ignored, before any selection
                // check or dialog runs.
                button.Click += async (_, _) => { if (!_busy) await click(); };
                return button;
            }
            var tabs = new TabControl
            {
                Background = Brush("#142237"),
                Foreground = Brushes.White,
                ItemContainerStyle = NewTabStyle()
            };
            // The devices grid gets seven columns each time this method runs.
            AddColumn(_devices, "Nauczyciel", "Nauczyciel", 185);
            AddColumn(_devices, "Login", "Login", 125);
            AddColumn(_devices, "Komputer", "Komputer", 175);
            AddColumn(_devices, "Status", "Status", 150);
            AddColumn(_devices, "Limit", "Limit", 60);
            AddColumn(_devices, "Wniosek", "Wniosek", 145);
            AddColumn(_devices, "Ostatnio", "Ostatnio", 145);
            // Replace, reject and revoke pass confirm = true and show a warning first. Approve and
            // reopen are sent without a prompt.
            tabs.Items.Add(new TabItem
            {
                Header = "Wnioski i urządzenia",
                Content = Section(
                    _devices,
                    "Pierwszy komputer jest zatwierdzany automatycznie. Kolejne wymagają decyzji. Zastąpienie unieważnia sesje poprzedniego komputera.",
                    Action("Zatwierdź", "#166534", () => DeviceActionAsync("devices-approve")),
                    Action("Zastąp poprzednie", "#B45309", () => DeviceActionAsync("devices-replace", true)),
                    Action("Odrzuć", "#991B1B", () => DeviceActionAsync("devices-reject", true)),
                    Action("Cofnij dostęp", "#991B1B", () => DeviceActionAsync("devices-revoke", true)),
                    Action("Przywróć wniosek", "#334155", () => DeviceActionAsync("devices-reopen")))
            });
            AddColumn(_deviceAccounts, "Nauczyciel", "Nauczyciel", 220);
            AddColumn(_deviceAccounts, "Login", "Login", 150);
            AddColumn(_deviceAccounts, "Limit urządzeń", "Limit", 110);
            AddColumn(_deviceAccounts, "Blokada logowania", "Logowanie", 150);
            AddColumn(_deviceAccounts, "Blokada kodów", "Kody", 150);
            // The limit choices are 1 through 5, and index 0 preselects 1.
            _deviceLimit.ItemsSource = Enumerable.Range(1, 5);
            _deviceLimit.SelectedIndex = 0;
            // Selecting an account copies its current limit into the combo box, so "Zapisz limit"
            // starts from the stored value.
            _deviceAccounts.SelectionChanged += (_, _) =>
            {
                if (_deviceAccounts.SelectedItem is DeviceAccountRow row) _deviceLimit.SelectedItem = row.Limit;
            };
            // Super admins get the editable limits tab and the IP block tab. Other users get the
            // accounts grid with no buttons, and the IP grid never gets columns or a tab.
            if (_isSuperAdmin)
            {
                tabs.Items.Add(new TabItem
                {
                    Header = "Limity i blokady kont",
                    Content = Section(
                        _deviceAccounts,
                        "Wybierz konto. Zmiana limitu nie zatwierdza wniosków automatycznie. Odblokowanie konta nie usuwa osobnej blokady IP.",
                        _deviceLimit,
                        Action("Zapisz limit", "#2563EB", () => DeviceAccountActionAsync("devices-limit")),
                        Action("Zdejmij blokadę konta", "#166534", () => DeviceAccountActionAsync("devices-unlock-account")))
                });
                AddColumn(_deviceIpBlocks, "Adres IP", "Adres", 250);
                AddColumn(_deviceIpBlocks, "Rodzaj", "Typ", 200);
                AddColumn(_deviceIpBlocks, "Pozostało", "Pozostalo", 130);
                tabs.Items.Add(new TabItem
                {
                    Header = "Blokady IP",
                    Content = Section(
                        _deviceIpBlocks,
                        "Blokady IP obejmują całą sieć publiczną, np. wspólne Wi-Fi. Zdejmuj wyłącznie potwierdzone fałszywe blokady.",
                        Action("Zdejmij blokadę IP", "#166534", async () =>
                        {
                            // Only the block kind and address are sent; login, device id and limit
                            // stay null.
                            if (_deviceIpBlocks.SelectedItem is not IpBlockRow row) { _status.Text = "Wybierz blokadę IP."; return; }
                            if (MessageBox.Show(this, "Zdjąć blokadę wybranego adresu IP?", "Urządzenia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                            await RunDeviceActionAsync("devices-unlock-ip", null, null, null, row.Kind, row.Adres);
                        }))
                });
            }
            else
            {
                // Section with no controls still adds an empty button bar above the table.
                tabs.Items.Add(new TabItem
                {
                    Header = "Limity kont",
                    Content = Section(_deviceAccounts, "Tylko administrator zmienia limit i odblokowuje próby.")
                });
            }
            return tabs;
        }

        private async Task DeviceActionAsync(string action, bool confirm = false)
        {
            // With no device selected, only the status text changes and no request is sent.
            if (_devices.SelectedItem is not DeviceRow row) { _status.Text = "Wybierz urządzenie."; return; }
            if (confirm && MessageBox.Show(this, $"Wykonać operację na urządzeniu {row.Komputer}? Zastąpienie lub cofnięcie dostępu kończy jego aktywne sesje.", "Urządzenia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Device actions send only the row's login and device id.
            await RunDeviceActionAsync(action, row.Login, row.Id);
        }

        private async Task DeviceAccountActionAsync(string action)
        {
            if (_deviceAccounts.SelectedItem is not DeviceAccountRow row) { _status.Text = "Wybierz konto."; return; }
            // Only unlocking an account asks for confirmation; saving a limit is sent straight
            // away. If nothing is selected in the combo box, the limit is sent as null.
            if (action == "devices-unlock-account" && MessageBox.Show(this, "Zdjąć blokady prób tego konta i jego urządzeń?", "Urządzenia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await RunDeviceActionAsync(action, row.Login, null, _deviceLimit.SelectedItem is int limit ? limit : null);
        }

        private async Task RunDeviceActionAsync(string action, string? login = null, string? deviceId = null, int? limit = null, string? blockKind = null, string? address = null)
        {
            // Checked again because a modal confirmation dialog can sit between the click-time
            // check and this call.
            if (_busy) return;
            await WithBusyAsync(async () =>
            {
                using var response = await TeacherAuthPreviewClient.SendAdminAsync(action, accountLogin: login, deviceId: deviceId, deviceLimit: limit, blockKind: blockKind, address: address);
                // The server message is read first and shown only after the refresh.
                // RefreshDevicesAsync writes its own summary to _status, and setting the message
                // last keeps it visible.
                var message = Read(RequireSuccess(response), "message");
                await RefreshDevicesAsync();
                _status.Text = message;
            });
        }

        private async Task RefreshDevicesAsync()
        {
            // Selections are captured before ItemsSource is replaced, because the reload builds
            // new row objects. They are matched back by key fields, not by reference.
            var previous = _devices.SelectedItem as DeviceRow;
            var previousAccount = _deviceAccounts.SelectedItem as DeviceAccountRow;
            var previousIp = _deviceIpBlocks.SelectedItem as IpBlockRow;
            try
            {
                using var response = await TeacherAuthPreviewClient.SendAdminAsync("devices-list");
                var root = RequireSuccess(response);
                var devices = root.GetProperty("devices").EnumerateArray()
                    .Select(item =>
                    {
                        var login = Read(item, "login");
                        var state = Read(item, "state");
                        // Any state other than the three listed ones is shown as revoked access.
                        var stateText = state switch
                        {
                            "approved" => "Zatwierdzone",
                            "pending" => "Oczekuje",
                            "rejected" => "Odrzucone",
                            _ => "Cofnięto dostęp"
                        };
                        return new DeviceRow(login, Read(item, "accountName"), Read(item, "id"), Read(item, "name"), state, stateText, item.GetProperty("limit").GetInt32(),
                            FormatDate(Read(item, "requested")), FormatDate(Read(item, "lastSeen")));
                    })
                    .OrderBy(row => row.State == "pending" ? 0 : 1).ThenBy(row => row.Login).ToArray();
                var accounts = root.GetProperty("accounts").EnumerateArray()
                    .Select(item => new DeviceAccountRow(Read(item, "login"), Read(item, "name"), item.GetProperty("limit").GetInt32(), item.GetProperty("loginBlocked").GetInt32(), item.GetProperty("codeBlocked").GetInt32()))
                    .OrderBy(row => row.LoginBlocked > 0 || row.CodeBlocked > 0 ? 0 : 1).ThenBy(row => row.Login).ToArray();
                // IP blocks keep the order the server sent them in.
                var ipBlocks = root.GetProperty("ipBlocks").EnumerateArray()
                    .Select(item => new IpBlockRow(Read(item, "kind"), Read(item, "address"), item.GetProperty("seconds").GetInt32()))
                    .ToArray();
                _devices.ItemsSource = devices;
                // With no earlier device selection, the predicate is false for every row and the
                // grid ends up with nothing selected.
                _devices.SelectedItem = devices.FirstOrDefault(row => previous is not null && row.Login == previous.Login && row.Id == previous.Id);
                _deviceAccounts.ItemsSource = accounts;
                // Accounts are matched by login alone. If there was no earlier selection, the
                // comparison is against null.
                _deviceAccounts.SelectedItem = accounts.FirstOrDefault(row => row.Login == previousAccount?.Login);
                _deviceIpBlocks.ItemsSource = ipBlocks;
                // An IP block is matched back only when both the address and the kind are equal.
                _deviceIpBlocks.SelectedItem = ipBlocks.FirstOrDefault(row => row.Adres == previousIp?.Adres && row.Kind == previousIp?.Kind);
                // The summary shows the pending count, the total device count and the refresh
                // time. A successful action replaces it with the server message afterwards.
                _status.Text = $"Wnioski oczekujące: {devices.Count(row => row.State == "pending")} • Urządzenia: {devices.Length} • Odświeżono {DateTime.Now:HH:mm:ss}";
            }
            catch
            {
                // On any failure, all three grids are emptied so stale rows are not shown. The
                // exception is then rethrown to the caller.
                _devices.ItemsSource = null;
                _deviceAccounts.ItemsSource = null;
                _deviceIpBlocks.ItemsSource = null;
                throw;
            }
        }
    }
}
