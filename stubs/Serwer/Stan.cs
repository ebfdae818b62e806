// Stand-in server for local runs and tests: not the real server.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PomocZdalna.Serwer;

/// <summary>
/// The in-memory state: organizations, accounts, devices, invitations, sessions, attempt counters
/// and events. Every member here is used under _gate.
/// </summary>
public sealed partial class SerwerZastepczy
{
    private sealed class Organization { public string Id = NewId(), Name = "", Prefix = ""; public bool Disabled; }
    private sealed class Account
    {
        public string Id = NewId(), Login = "", FirstName = "", LastName = "";
        public string? OrganizationId, ManagerId, TeamPrefix;
        public bool IsAdmin, IsManager, Disabled;
        public int DeviceLimit = 1;
        public byte[] Salt = [], Hash = [];
        public DateTime Created = DateTime.UtcNow;
        public DateTime? LastSeen;
        public string Name => FirstName + " " + LastName;
    }
    private sealed class Device { public string Id = NewId(), Login = "", Name = "", Key = "", State = "pending"; public DateTime Requested = DateTime.UtcNow; public DateTime? LastSeen; }
    private sealed class Invitation
    {
        public string Id = NewId(), Code = "", OrganizationId = "", Role = "teacher", CreatedBy = "", State = "active";
        public string? ManagerId, TeamPrefix;
        public DateTime Created = DateTime.UtcNow;
        public DateTime? Expires;
        public string Status => State == "active" && Expires < DateTime.UtcNow ? "expired" : State;
    }
    private sealed record Session(string Login, string DeviceId, DateTime Expires) { public string Token { get; } = NewToken(); }
    private sealed record Event(DateTime At, string Type, string Account, string AccountName, string Subject, string? OrganizationId, string? ManagerId);
    private sealed class Attempts { public int Count; public DateTime Until; public readonly List<DateTime> Times = []; }

    private sealed record Seed(SeedOrganization[] Organizations, SeedAccount[] Accounts, SeedInvitation[] Invitations);
    private sealed record SeedOrganization(string Id, string Name, string Prefix);
    private sealed record SeedAccount(string Login, string Password, string FirstName, string LastName, string? OrganizationId, bool IsAdmin, bool IsManager, string? TeamPrefix, string? Manager);
    private sealed record SeedInvitation(string Code, string OrganizationId, string Role, int? ValidDays, string? Manager, string? TeamPrefix);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly object _gate = new();
    private readonly List<Organization> _organizations = [];
    private readonly List<Account> _accounts = [];
    private readonly List<Device> _devices = [];
    private readonly List<Invitation> _invitations = [];
    private readonly Dictionary<string, Session> _sessions = [];
    private readonly List<Event> _events = [];
    private readonly Dictionary<string, Attempts> _attempts = [];

    private void Load(string path)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Json)!;
        foreach (var o in seed.Organizations) _organizations.Add(new() { Id = o.Id, Name = o.Name, Prefix = o.Prefix });
        foreach (var s in seed.Accounts)
            _accounts.Add(WithPassword(new()
            {
                Login = Norm(s.Login), FirstName = s.FirstName, LastName = s.LastName, OrganizationId = s.OrganizationId,
                IsAdmin = s.IsAdmin, IsManager = s.IsManager, TeamPrefix = s.TeamPrefix, ManagerId = Find(s.Manager)?.Id,
            }, s.Password));
        foreach (var i in seed.Invitations)
            _invitations.Add(new()
            {
                Code = i.Code, OrganizationId = i.OrganizationId, Role = i.Role, ManagerId = Find(i.Manager)?.Id, CreatedBy = Find(i.Manager)?.Id ?? "",
                TeamPrefix = i.TeamPrefix, Expires = i.ValidDays is int days ? DateTime.UtcNow.AddDays(days) : null,
            });
    }

    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    private static string Norm(string? login) => login?.Trim().ToLowerInvariant() ?? "";
    private static int Minutes(int seconds) => (seconds + 59) / 60;
    private static object Ok(string message) => new { success = true, message };
    private static object No(string message) => new { success = false, message };

    private static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    private static Account WithPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.Hash = Hash(password, account.Salt);
        return account;
    }
    private static bool PasswordMatches(Account account, string? password) => CryptographicOperations.FixedTimeEquals(Hash(password ?? "", account.Salt), account.Hash);

    private Account? Find(string? login) => _accounts.Find(a => a.Login == Norm(login));
    private Account? ById(string? id) => _accounts.Find(a => a.Id == id);
    private Organization? Org(string? id) => _organizations.Find(o => o.Id == id);
    private bool IsDisabled(Account account) => account.Disabled || Org(account.OrganizationId)?.Disabled == true;

    /// <summary>
    /// The account of a live session: not expired, the account still enabled and the session's
    /// device still approved (so revoking or replacing a device ends its sessions). Each use
    /// counts as presence.
    /// </summary>
    private Account? Live(string? token)
    {
        if (token is null || !_sessions.TryGetValue(token, out var session) || session.Expires < DateTime.UtcNow) return null;
        var account = Find(session.Login);
        var device = _devices.Find(d => d.Id == session.DeviceId);
        if (account is null || IsDisabled(account) || device?.State != "approved") return null;
        account.LastSeen = device.LastSeen = DateTime.UtcNow;
        return account;
    }

    /// <summary>Seconds left of the block under key; 0 when none.</summary>
    private int Blocked(string key)
        => _attempts.TryGetValue(key, out var a) ? Math.Max(0, (int)Math.Ceiling((a.Until - DateTime.UtcNow).TotalSeconds)) : 0;

    /// <summary>Counts a failure; the max-th one in a row blocks the key for 60 minutes and returns true.</summary>
    private bool Failure(string key, int max)
    {
        if (!_attempts.TryGetValue(key, out var a)) _attempts[key] = a = new();
        a.Times.Add(DateTime.UtcNow);
        if (++a.Count < max) return false;
        a.Count = 0;
        a.Until = DateTime.UtcNow.AddHours(1);
        return true;
    }

    private void Unlock(string key, bool block = true)
    {
        if (!_attempts.TryGetValue(key, out var a)) return;
        a.Count = 0;
        if (block) a.Until = default;
    }

    /// <summary>
    /// The organization and manager of an event are those of the account it concerns (the target,
    /// else the actor) at the time of the event, unless an organization is given.
    /// </summary>
    private void Log(string type, Account? actor, string subject, Account? target = null, string? organizationId = null)
    {
        var about = target ?? actor;
        _events.Add(new(DateTime.UtcNow, type, actor?.Login ?? "", actor?.Name ?? "", subject,
            organizationId ?? about?.OrganizationId, about is { IsManager: true } ? about.Id : about?.ManagerId));
    }
}
