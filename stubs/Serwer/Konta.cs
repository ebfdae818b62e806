// Stand-in server for local runs and tests: not the real server.
using System.Security.Cryptography;
using System.Text.Json;

namespace PomocZdalna.Serwer;

/// <summary>Sign-in (login, activation, login check) and the admin panel's actions.</summary>
public sealed partial class SerwerZastepczy
{
    private static object AuthResult(bool success, string message, Account? account = null, Session? session = null, bool? available = null) => new
    {
        type = "teacher-auth-preview-result", success, message, login = account?.Login, sessionToken = session?.Token, expiresAtUtc = session?.Expires,
        isAdmin = account?.IsAdmin == true, isManager = account?.IsManager == true, loginAvailable = available,
    };

    private static bool ValidLogin(string login) => login.Length is >= 3 and <= 32 && login.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.' or '_');
    private static bool ValidName(string name) => name.Length is >= 2 and <= 64 && name.All(c => char.IsLetter(c) || c is ' ' or '-' or '\'');
    private static bool ValidTeam(string? team) => team is { Length: >= 2 and <= 6 } && team.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c));
    private static string? Upper(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    private static int? Number(JsonElement root, string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    private object Auth(JsonElement r, string key, string deviceName, string address)
    {
        switch (Text(r, "action"))
        {
            case "login":
            {
                var account = Find(Text(r, "login"));
                int wait = Math.Max(Blocked("ip-login|" + address), account is null ? 0 : Blocked("login|" + account.Login));
                if (wait > 0) return AuthResult(false, $"Zbyt wiele nieudanych prób logowania. Spróbuj ponownie za {Minutes(wait)} min.");
                if (account is null || !PasswordMatches(account, Text(r, "password")))
                {
                    if (Failure("ip-login|" + address, 20)) Log("login-attempts-blocked", null, address);
                    if (account is not null) Log("login-failed", account, deviceName);
                    if (account is not null && Failure("login|" + account.Login, 5)) Log("login-attempts-blocked", account, account.Login);
                    return AuthResult(false, "Nieprawidłowy login lub hasło.");
                }
                Unlock("login|" + account.Login, false);
                if (IsDisabled(account))
                    return AuthResult(false, account.Disabled ? "Konto jest zablokowane. Skontaktuj się z administratorem." : "Dostęp organizacji jest wstrzymany. Skontaktuj się z administratorem.");
                var device = DeviceOf(account, key, deviceName);
                string? refusal = device.State switch
                {
                    "approved" => null,
                    "pending" => "Ten komputer czeka na zatwierdzenie przez administratora. Zaloguj się ponownie po zatwierdzeniu.",
                    "rejected" => "Ten komputer został odrzucony przez administratora.",
                    _ => "Dostęp tego komputera został cofnięty przez administratora.",
                };
                Log(refusal is null ? "login-success" : "login-failed", account, deviceName);
                return refusal is null ? SignIn(account, device, "Zalogowano.") : AuthResult(false, refusal);
            }
            case "activate":
            {
                if (CheckCode(Text(r, "activationCode"), address, "code", out var invitation) is { } refusal) return AuthResult(false, refusal);
                string login = Norm(Text(r, "login")), first = Text(r, "firstName")?.Trim() ?? "", last = Text(r, "lastName")?.Trim() ?? "", password = Text(r, "password") ?? "";
                if (!ValidName(first) || !ValidName(last)) return AuthResult(false, "Imię i nazwisko muszą mieć od 2 do 64 liter.");
                if (!ValidLogin(login)) return AuthResult(false, "Login: 3–32 znaki (litery a–z, cyfry, kropka, - lub _).");
                if (password.Length < 6) return AuthResult(false, "Hasło musi mieć minimum 6 znaków.");
                if (Find(login) is not null) return AuthResult(false, "Ten login jest już zajęty. Wybierz inny.");
                bool manager = invitation!.Role == "manager";
                var account = WithPassword(new()
                {
                    Login = login, FirstName = first, LastName = last, OrganizationId = invitation.OrganizationId, IsManager = manager,
                    TeamPrefix = manager ? invitation.TeamPrefix : null, ManagerId = manager ? null : invitation.ManagerId,
                }, password);
                _accounts.Add(account); invitation.State = "used";
                Log("account-activated", account, invitation.Code);
                return SignIn(account, DeviceOf(account, key, deviceName), "Konto zostało aktywowane.");
            }
            case "check-login":
            {
                if (CheckCode(Text(r, "activationCode"), address, "check", out _) is { } refusal) return AuthResult(false, refusal);
                var login = Norm(Text(r, "login"));
                bool available = ValidLogin(login) && Find(login) is null;
                return AuthResult(true, available ? "Login dostępny." : "Ten login jest już zajęty.", available: available);
            }
            default: return AuthResult(false, "Nieznana operacja konta.");
        }
    }

    /// <summary>An active, unexpired invitation of an organization that is not suspended; failures count per address.</summary>
    private string? CheckCode(string? code, string address, string kind, out Invitation? invitation)
    {
        invitation = null;
        int wait = Blocked($"ip-{kind}|{address}");
        if (wait > 0) return $"Zbyt wiele błędnych kodów. Spróbuj ponownie za {Minutes(wait)} min.";
        invitation = _invitations.Find(i => i.Code == Upper(code) && i.Status == "active" && Org(i.OrganizationId)?.Disabled == false);
        if (invitation is not null) return null;
        if (Failure($"ip-{kind}|{address}", kind == "code" ? 10 : 30)) Log("code-attempts-blocked", null, address);
        return "Kod aktywacyjny jest nieprawidłowy, wykorzystany lub wygasł.";
    }

    /// <summary>The account's device with this key; a new one is approved only as the account's first device.</summary>
    private Device DeviceOf(Account account, string key, string name)
    {
        var device = _devices.Find(d => d.Login == account.Login && d.Key == key);
        if (device is null)
        {
            bool first = !_devices.Exists(d => d.Login == account.Login);
            _devices.Add(device = new() { Login = account.Login, Key = key, State = first ? "approved" : "pending" });
            Log(first ? "device-first-approved" : "device-requested", account, name);
        }
        device.Name = name;
        return device;
    }

    private object SignIn(Account account, Device device, string message)
    {
        var session = new Session(account.Login, device.Id, DateTime.UtcNow.AddHours(12));
        _sessions[session.Token] = session;
        account.LastSeen = device.LastSeen = DateTime.UtcNow;
        return AuthResult(true, message, account, session);
    }

    private object Admin(JsonElement r)
    {
        var me = Live(Text(r, "sessionToken"));
        if (me is null) return No("Sesja wygasła. Zaloguj się ponownie.");
        var action = Text(r, "action") ?? "";
        if (!me.IsAdmin && (!me.IsManager || action.StartsWith("organizations-") || action.StartsWith("managers-") || action is "devices-limit" or "devices-unlock-account" or "devices-unlock-ip"))
            return No("Brak uprawnień.");
        return action switch
        {
            "list" or "list-with-history" => List(me, action == "list-with-history"),
            "devices-list" => DeviceList(me),
            "devices-approve" or "devices-replace" or "devices-reject" or "devices-revoke" or "devices-reopen" => DeviceAction(me, action, r),
            "devices-limit" or "devices-unlock-account" => AccountLimits(me, action, r),
            "devices-unlock-ip" => UnlockIp(me, r),
            "invites-create" or "managers-create" => CreateInvitation(me, r, action == "managers-create" ? "manager" : "teacher"),
            "invites-revoke" or "invites-delete" => InvitationAction(me, action, r),
            "organizations-create" => CreateOrganization(me, r), "organizations-toggle" => ToggleOrganization(me, r),
            "managers-prefix" => ManagerPrefix(me, r), "accounts-update" => UpdateAccount(me, r),
            "accounts-toggle" or "accounts-delete" => AccountAction(me, action, r),
            _ => No("Nieznane polecenie panelu."),
        };
    }

    /// <summary>A super admin sees every account; a manager only the teachers of his team.</summary>
    private static bool Sees(Account me, Account account) => me.IsAdmin || account.ManagerId == me.Id;
    private Account? Target(Account me, JsonElement r) => Find(Text(r, "accountLogin")) is { } account && Sees(me, account) ? account : null;

    private object List(Account me, bool history)
    {
        var since = DateTime.UtcNow.AddMinutes(-3);
        return new
        {
            success = true, message = "",
            organizations = _organizations.Where(o => me.IsAdmin || o.Id == me.OrganizationId).Select(o => new
            {
                id = o.Id, name = o.Name, prefix = o.Prefix, isDisabled = o.Disabled,
                teacherCount = _accounts.Count(a => a.OrganizationId == o.Id && !a.IsManager && !a.IsAdmin),
                activeInvites = _invitations.Count(i => i.OrganizationId == o.Id && i.Status == "active"),
                teamPrefixes = _accounts.Where(a => a.IsManager && a.OrganizationId == o.Id && a.TeamPrefix is not null).Select(a => a.TeamPrefix),
            }),
            managers = _accounts.Where(a => a.IsManager && (me.IsAdmin || a == me)).Select(m => new
            {
                id = m.Id, login = m.Login, firstName = m.FirstName, lastName = m.LastName, organization = Org(m.OrganizationId)?.Name,
                organizationId = m.OrganizationId, prefix = Org(m.OrganizationId)?.Prefix, teamPrefix = m.TeamPrefix,
                teamCount = _accounts.Count(a => a.ManagerId == m.Id), isDisabled = IsDisabled(m),
            }),
            teachers = _accounts.Where(a => Sees(me, a)).Select(a => new
            {
                id = a.Id, login = a.Login, firstName = a.FirstName, lastName = a.LastName, organization = Org(a.OrganizationId)?.Name,
                organizationId = a.OrganizationId, createdAtUtc = a.Created, lastSeenUtc = a.LastSeen, isAdmin = a.IsAdmin, isManager = a.IsManager,
                isIndividuallyDisabled = a.Disabled, isDisabled = IsDisabled(a), online = a.LastSeen > since,
                failedLogins24h = _attempts.TryGetValue("login|" + a.Login, out var f) ? f.Times.Count(t => t > DateTime.UtcNow.AddDays(-1)) : 0,
                managerId = a.ManagerId, managerName = ById(a.ManagerId)?.Name,
            }),
            invitations = _invitations.Where(i => me.IsAdmin || i.CreatedBy == me.Id).Select(i => new
            {
                id = i.Id, organization = Org(i.OrganizationId)?.Name, organizationId = i.OrganizationId, role = i.Role, status = i.Status,
                activationCode = i.Code, storedEncrypted = false, createdAtUtc = i.Created, expiresAtUtc = i.Expires, teamPrefix = i.TeamPrefix,
                managerId = i.ManagerId, managerName = ById(i.ManagerId)?.Name,
            }),
            // An event without a recorded organization shows the account's current one.
            events = !history ? null : _events.Where(e => me.IsAdmin || e.ManagerId == me.Id || e.Account == me.Login).Reverse()
                .Select(e => (Event: e, OrganizationId: e.OrganizationId ?? Find(e.Account)?.OrganizationId)).Select(x => new
                {
                    at = x.Event.At, type = x.Event.Type, account = x.Event.Account, accountName = x.Event.AccountName, subject = x.Event.Subject,
                    organization = Org(x.OrganizationId)?.Name ?? "", organizationSource = x.Event.OrganizationId is null && x.OrganizationId is not null ? "current" : "event",
                    managerId = x.Event.ManagerId, managerName = ById(x.Event.ManagerId)?.Name,
                }),
        };
    }

    private object DeviceList(Account me)
    {
        var accounts = _accounts.Where(a => Sees(me, a)).ToList();
        return new
        {
            success = true, message = "",
            devices = _devices.Select(d => (Device: d, Account: accounts.Find(a => a.Login == d.Login))).Where(x => x.Account is not null).Select(x => new
            {
                id = x.Device.Id, login = x.Device.Login, accountName = x.Account!.Name, name = x.Device.Name, state = x.Device.State,
                limit = x.Account.DeviceLimit, requested = x.Device.Requested, lastSeen = x.Device.LastSeen,
            }),
            accounts = accounts.Select(a => new { login = a.Login, name = a.Name, limit = a.DeviceLimit, loginBlocked = Blocked("login|" + a.Login), codeBlocked = Blocked("code|" + a.Login) }),
            ipBlocks = _attempts.Keys.Where(k => me.IsAdmin && k.StartsWith("ip-") && Blocked(k) > 0)
                .Select(k => new { kind = k[3..k.IndexOf('|')], address = k[(k.IndexOf('|') + 1)..], seconds = Blocked(k) }),
        };
    }

    private object DeviceAction(Account me, string action, JsonElement r)
    {
        var account = Target(me, r);
        var device = _devices.Find(d => d.Id == Text(r, "deviceId") && d.Login == account?.Login);
        if (account is null || device is null) return No("Nie znaleziono urządzenia.");
        var others = _devices.Where(d => d.Login == account.Login && d.State == "approved" && d != device).ToList();
        string? error = action switch
        {
            "devices-approve" when device.State != "pending" => "Zatwierdzić można tylko oczekujący wniosek.",
            "devices-approve" when others.Count >= account.DeviceLimit => $"Konto ma już {others.Count} z {account.DeviceLimit} dozwolonych urządzeń. Zwiększ limit lub użyj „Zastąp poprzednie”.",
            "devices-reject" when device.State != "pending" => "Odrzucić można tylko oczekujący wniosek.",
            "devices-revoke" when device.State != "approved" => "Cofnąć można tylko dostęp zatwierdzonego urządzenia.",
            "devices-reopen" when device.State is not ("rejected" or "revoked") => "Przywrócić można tylko odrzucony lub cofnięty wniosek.",
            _ => null,
        };
        if (error is not null) return No(error);
        if (action == "devices-replace") others.ForEach(d => d.State = "revoked");
        (device.State, var type, var message) = action switch
        {
            "devices-approve" => ("approved", "device-approved", "Zatwierdzono urządzenie."),
            "devices-replace" => ("approved", "device-replaced", "Zatwierdzono urządzenie i cofnięto dostęp poprzednich."),
            "devices-reject" => ("rejected", "device-rejected", "Odrzucono wniosek urządzenia."),
            "devices-revoke" => ("revoked", "device-revoked", "Cofnięto dostęp urządzenia."),
            _ => ("pending", "device-reopened", "Przywrócono wniosek urządzenia."),
        };
        Log(type, me, $"{account.Login}: {device.Name}", account);
        return Ok(message);
    }

    private object AccountLimits(Account me, string action, JsonElement r)
    {
        if (Target(me, r) is not { } account) return No("Nie znaleziono konta.");
        if (action == "devices-unlock-account")
        {
            Unlock("login|" + account.Login); Unlock("code|" + account.Login);
            Log("account-attempts-unlocked", me, account.Login, account);
            return Ok("Zdjęto blokadę prób konta.");
        }
        var limit = Number(r, "deviceLimit");
        if (limit is not (>= 1 and <= 5)) return No("Limit urządzeń musi wynosić od 1 do 5.");
        account.DeviceLimit = limit.Value;
        Log("device-limit-changed", me, $"{account.Login}: {limit}", account);
        return Ok($"Zapisano limit urządzeń: {limit}.");
    }

    private object UnlockIp(Account me, JsonElement r)
    {
        var key = $"ip-{Text(r, "blockKind")}|{Text(r, "address")}";
        if (Blocked(key) == 0) return No("Nie znaleziono blokady IP.");
        Unlock(key);
        Log("ip-attempts-unlocked", me, Text(r, "address") ?? "");
        return Ok("Zdjęto blokadę IP.");
    }

    /// <summary>
    /// A teacher code (role teacher, optionally for a manager's team) or a manager code (role
    /// manager). A manager's own codes are always for his organization and team.
    /// </summary>
    private object CreateInvitation(Account me, JsonElement r, string role)
    {
        var organization = Org(me.IsAdmin ? Text(r, "organizationId") : me.OrganizationId);
        if (organization is null) return No("Wybierz organizację.");
        if (organization.Disabled) return No("Dostęp organizacji jest wstrzymany.");
        var managerId = role == "manager" ? null : me.IsManager ? me.Id : string.IsNullOrWhiteSpace(Text(r, "targetManagerId")) ? null : Text(r, "targetManagerId");
        var manager = ById(managerId);
        if (managerId is not null && (manager is not { IsManager: true } || manager.OrganizationId != organization.Id))
            return No("Wybrany metodyk nie należy do tej organizacji.");
        var team = manager is not null ? manager.TeamPrefix : Upper(Text(r, "teamPrefix"));
        if (team is not null && !ValidTeam(team)) return No("Przedrostek zespołu: 2–6 wielkich liter lub cyfr.");
        if (role == "manager" && team is not null && _accounts.Exists(a => a.IsManager && a.OrganizationId == organization.Id && a.TeamPrefix == team))
            return No("Ten przedrostek zespołu jest już używany.");
        var days = Number(r, "validDays");
        // The panel sends a manager code without a validity: such a code has no expiry.
        bool unlimited = r.TryGetProperty("unlimited", out var u) && u.ValueKind == JsonValueKind.True || role == "manager" && days is null;
        if (!unlimited && days is not (>= 1 and <= 365)) return No("Ważność kodu: od 1 do 365 dni albo bez terminu.");
        var invitation = new Invitation
        {
            Code = $"{organization.Prefix}{(team is null ? "" : "-" + team)}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}",
            OrganizationId = organization.Id, Role = role, CreatedBy = me.Id, ManagerId = manager?.Id, TeamPrefix = team,
            Expires = unlimited ? null : DateTime.UtcNow.AddDays(days!.Value),
        };
        _invitations.Add(invitation);
        Log(role == "manager" ? "manager-invite-created" : manager is null ? "invite-created" : "invite-created-for-team", me, invitation.Code, manager, organization.Id);
        return new { success = true, message = "Wygenerowano kod aktywacyjny.", activationCode = invitation.Code };
    }

    private object InvitationAction(Account me, string action, JsonElement r)
    {
        var invitation = _invitations.Find(i => i.Id == Text(r, "invitationId") && (me.IsAdmin || i.CreatedBy == me.Id));
        if (invitation is null) return No("Nie znaleziono kodu.");
        bool revoke = action == "invites-revoke";
        if (invitation.Status != (revoke ? "active" : "revoked")) return No(revoke ? "Unieważnić można tylko aktywny kod." : "Usunąć można tylko unieważniony kod.");
        if (revoke) invitation.State = "revoked";
        else _invitations.Remove(invitation);
        Log(revoke ? "invite-revoked" : "invite-deleted", me, invitation.Code, ById(invitation.ManagerId), invitation.OrganizationId);
        return Ok(revoke ? "Unieważniono kod." : "Usunięto unieważniony kod.");
    }

    private object CreateOrganization(Account me, JsonElement r)
    {
        string name = Text(r, "organizationName")?.Trim() ?? "", prefix = Upper(Text(r, "organizationPrefix")) ?? "";
        if (name.Length is < 2 or > 120) return No("Nazwa organizacji: od 2 do 120 znaków.");
        if (prefix.Length is < 2 or > 6 || !prefix.All(char.IsAsciiLetterUpper)) return No("Przedrostek organizacji: 2–6 wielkich liter A–Z.");
        if (_organizations.Exists(o => o.Prefix == prefix || string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)))
            return No("Organizacja o tej nazwie lub tym przedrostku już istnieje.");
        _organizations.Add(new() { Name = name, Prefix = prefix });
        Log("organization-created", me, name, null, _organizations[^1].Id);
        return Ok("Utworzono organizację.");
    }

    private object ToggleOrganization(Account me, JsonElement r)
    {
        if (Org(Text(r, "organizationId")) is not { } organization) return No("Nie znaleziono organizacji.");
        organization.Disabled = !organization.Disabled;
        Log(organization.Disabled ? "organization-suspended" : "organization-enabled", me, organization.Name, null, organization.Id);
        return Ok(organization.Disabled ? "Wstrzymano dostęp organizacji." : "Przywrócono dostęp organizacji.");
    }

    private object ManagerPrefix(Account me, JsonElement r)
    {
        if (ById(Text(r, "targetManagerId")) is not { IsManager: true } manager) return No("Nie znaleziono metodyka.");
        var team = Upper(Text(r, "teamPrefix"));
        if (!ValidTeam(team)) return No("Przedrostek zespołu: 2–6 wielkich liter lub cyfr.");
        if (_accounts.Exists(a => a.IsManager && a != manager && a.OrganizationId == manager.OrganizationId && a.TeamPrefix == team))
            return No("Ten przedrostek zespołu jest już używany.");
        manager.TeamPrefix = team;
        Log("manager-prefix-changed", me, $"{manager.Login}: {team}", manager);
        return Ok("Zmieniono przedrostek metodyka.");
    }

    /// <summary>
    /// Names always; organization and manager only by a super admin and only for teachers. The panel
    /// always sends the manager: a null or empty targetManagerId removes it.
    /// </summary>
    private object UpdateAccount(Account me, JsonElement r)
    {
        if (Target(me, r) is not { } account) return No("Nie znaleziono konta.");
        string first = Text(r, "accountFirstName")?.Trim() ?? account.FirstName, last = Text(r, "accountLastName")?.Trim() ?? account.LastName;
        if (!ValidName(first) || !ValidName(last)) return No("Imię i nazwisko muszą mieć od 2 do 64 liter.");
        bool placed = me.IsAdmin && !account.IsAdmin;
        var organizationId = placed ? Text(r, "accountOrganizationId") ?? account.OrganizationId : account.OrganizationId;
        if (placed && Org(organizationId) is null) return No("Nie znaleziono organizacji.");
        var managerId = placed && !account.IsManager ? (string.IsNullOrEmpty(Text(r, "targetManagerId")) ? null : Text(r, "targetManagerId")) : account.ManagerId;
        if (managerId is not null && (ById(managerId) is not { IsManager: true } manager || manager.OrganizationId != organizationId))
            return No("Wybrany metodyk nie należy do tej organizacji.");
        bool managerChanged = managerId != account.ManagerId;
        (account.FirstName, account.LastName, account.OrganizationId, account.ManagerId) = (first, last, organizationId, managerId);
        Log("account-updated", me, account.Login, account);
        if (managerChanged) Log("account-manager-changed", me, $"{account.Login}: {ById(managerId)?.Name ?? "brak"}", account);
        return Ok("Zapisano dane konta.");
    }

    private object AccountAction(Account me, string action, JsonElement r)
    {
        if (Target(me, r) is not { } account) return No("Nie znaleziono konta.");
        if (account.IsAdmin) return No("Konta administratora nie można zablokować ani usunąć.");
        if (action == "accounts-toggle")
        {
            account.Disabled = !account.Disabled;
            Log(account.Disabled ? "account-disabled" : "account-enabled", me, account.Login, account);
            return Ok(account.Disabled ? "Zablokowano konto." : "Przywrócono konto.");
        }
        Log("account-deleted", me, account.Login, account);
        _accounts.Remove(account); _devices.RemoveAll(d => d.Login == account.Login);
        foreach (var a in _accounts.Where(a => a.ManagerId == account.Id)) a.ManagerId = null;
        foreach (var i in _invitations.Where(i => i.ManagerId == account.Id)) i.ManagerId = null;
        return Ok("Usunięto konto.");
    }
}
