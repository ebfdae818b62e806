/*
 * Sends teacher account requests (activation, login, login-name checks, presence pings and admin
 * actions) to the signalling server, opening a new TLS connection for each call and exchanging one
 * JSON line each way. Every request passes through SendRawAccountRequestAsync, which first runs
 * the TeacherDeviceKey handshake and sends the signed proof wrapping the original message.
 * SendAsync validates login and activation replies into a TeacherAuthPreviewResult. A successful
 * result must be handed to RememberAuthenticatedSession before SendAdminAsync or
 * SendPresenceAsync, because both read the stored session token from static state. That state is
 * accessed through Volatile so other threads see the latest session.
 */
using System.IO;

namespace PomocZdalna.Nauczyciel;

/// <summary>
/// Outcome of a login or activation. A failed attempt still carries the server's message, and
/// IsManager defaults to false when omitted.
/// </summary>
internal sealed record TeacherAuthPreviewResult(
	bool Success,
	string Message,
	string? Login,
	string? SessionToken,
	DateTimeOffset? ExpiresAtUtc,
	bool IsAdmin,
	bool IsManager = false);

internal static class TeacherAuthPreviewClient
{
	/// <summary>
	/// Process-wide session shared by all callers; the two role flags are stored as 0 or 1.
	/// </summary>
	private static string? _activeSessionToken;
	private static int _activeIsAdmin;
	private static int _activeIsManager;

	internal static string? ActiveSessionToken => Volatile.Read(ref _activeSessionToken);
	internal static bool ActiveIsAdmin => Volatile.Read(ref _activeIsAdmin) != 0;
	internal static bool ActiveIsManager => Volatile.Read(ref _activeIsManager) != 0;
	/// <summary>
	/// Management rights are granted by either role.
	/// </summary>
	internal static bool ActiveCanManage => ActiveIsAdmin || ActiveIsManager;

	internal static void RememberAuthenticatedSession(TeacherAuthPreviewResult result)
	{
		// A null ExpiresAtUtc makes the lifted comparison false, so this check rejects only an
		// expiry that is known and already past.
		if (!result.Success
			|| string.IsNullOrWhiteSpace(result.SessionToken)
			|| result.ExpiresAtUtc <= DateTimeOffset.UtcNow)
			throw new InvalidOperationException("Nieprawidłowa sesja nauczyciela.");

		Volatile.Write(ref _activeSessionToken, result.SessionToken);
		Volatile.Write(ref _activeIsAdmin, result.IsAdmin ? 1 : 0);
		Volatile.Write(ref _activeIsManager, result.IsManager ? 1 : 0);
	}

	/// <summary>
	/// Each argument becomes a JSON property under the name written here, and unset ones are
	/// serialized as null. The session token is read when the call is made. The caller owns the
	/// returned JsonDocument and must dispose it.
	/// </summary>
	internal static Task<System.Text.Json.JsonDocument> SendAdminAsync(
		string action,
		string? organizationId = null,
		string? invitationId = null,
		int? validDays = null,
		bool unlimited = false,
		string? organizationName = null,
		string? organizationPrefix = null,
		int? offset = null,
		string? accountLogin = null,
		string? accountFirstName = null,
		string? accountLastName = null,
		string? accountOrganizationId = null,
		string? teamPrefix = null,
		string? targetManagerId = null,
		CancellationToken cancellationToken = default,
		string? deviceId = null,
		int? deviceLimit = null,
		string? blockKind = null,
		string? address = null)
		=> SendRawAccountRequestAsync(new
		{
			type = "teacher-admin",
			protocol = 3,
			action,
			sessionToken = ActiveSessionToken,
			organizationId,
			invitationId,
			validDays,
			unlimited,
			organizationName,
			organizationPrefix,
			offset,
			accountLogin,
			accountFirstName,
			accountLastName,
			accountOrganizationId,
			teamPrefix,
			targetManagerId,
			deviceId,
			deviceLimit,
			blockKind,
			address
		}, cancellationToken);

	internal static async Task<bool> SendPresenceAsync(CancellationToken cancellationToken = default)
	{
		// Without a stored session no connection is opened and the result is false.
		if (string.IsNullOrWhiteSpace(ActiveSessionToken)) return false;
		using var presence = await SendRawAccountRequestAsync(new
		{
			type = "teacher-presence",
			protocol = 3,
			sessionToken = ActiveSessionToken,
		}, cancellationToken);
		// Only a literal JSON true counts as success; a missing property or the string "true"
		// yields false.
		return presence.RootElement.TryGetProperty("success", out var ok)
			&& ok.ValueKind == System.Text.Json.JsonValueKind.True;
	}

	/// <summary>
	/// A null Available means the answer could not be determined, and Message explains why; true or
	/// false is the server's verdict.
	/// </summary>
	internal static async Task<(bool? Available, string Message)> CheckLoginAsync(
		string activationCode,
		string login,
		CancellationToken cancellationToken)
	{
		using var outcome = await SendRawAccountRequestAsync(new
		{
			type = "teacher-auth-preview",
			protocol = 3,
			action = "check-login",
			activationCode,
			login,
		}, cancellationToken);
		var root = outcome.RootElement;
		// Read expects root to be a JSON object, because JsonElement.TryGetProperty throws for any
		// other kind.
		if (Read(root, "type") != "teacher-auth-preview-result")
			return (null, "Serwer nie obsługuje sprawdzania loginu.");
		if (!root.TryGetProperty("success", out var success) || success.ValueKind != System.Text.Json.JsonValueKind.True)
		{
			var unsupported = Read(root, "message") ?? "Nie można sprawdzić loginu.";
			// The server's unknown-operation reply is replaced with a message saying the server
			// needs updating.
			if (unsupported.Trim().StartsWith("Nieznana operacja konta", StringComparison.OrdinalIgnoreCase))
				return (null, "Serwer wymaga aktualizacji: brak obsługi sprawdzania loginu. Skontaktuj się z administratorem.");
			return (null, unsupported);
		}
		// loginAvailable must be a JSON boolean; a string or number is treated as missing.
		if (
			!root.TryGetProperty("loginAvailable", out var available)
			|| available.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
			return (null, "Zaktualizuj serwer — brak wyniku sprawdzania loginu.");
		return (available.GetBoolean(), Read(root, "message") ?? "");
	}

	internal static Task<TeacherAuthPreviewResult> ActivateAsync(
		string activationCode,
		string firstName,
		string lastName,
		string login,
		string password,
		CancellationToken cancellationToken = default)
		=> SendAsync(new
		{
			type = "teacher-auth-preview",
			protocol = 3,
			action = "activate",
			activationCode,
			firstName,
			lastName,
			login,
			password,
		}, cancellationToken);

	internal static Task<TeacherAuthPreviewResult> LoginAsync(
		string login,
		string password,
		CancellationToken cancellationToken = default)
		=> SendAsync(new
		{
			type = "teacher-auth-preview",
			protocol = 3,
			action = "login",
			login,
			password,
		}, cancellationToken);

	/// <summary>
	/// Throws IOException when the reply type is wrong, or when a success lacks a login, a token or
	/// a future expiry. A plain failure is returned with Success false instead of throwing.
	/// </summary>
	private static async Task<TeacherAuthPreviewResult> SendAsync(object message, CancellationToken cancellationToken)
	{
		using var outcome = await SendRawAccountRequestAsync(message, cancellationToken);
		var root = outcome.RootElement;
		if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty("type", out var type) ||
			type.GetString() != "teacher-auth-preview-result")
			throw new IOException("Serwer nie obsluguje jeszcze systemu kont nauczycieli.");

		var success = root.TryGetProperty("success", out var successElement) &&
			successElement.ValueKind == System.Text.Json.JsonValueKind.True;
		var text = Read(root, "message") ?? (success ? "Zalogowano." : "Nie udalo sie zalogowac.");
		var login = Read(root, "login");
		var token = Read(root, "sessionToken");
		// A missing or non-string expiresAtUtc reaches TryParse as null, which fails and leaves
		// expiresAt null.
		DateTimeOffset? expiresAt = DateTimeOffset.TryParse(Read(root, "expiresAtUtc"), out var value) ? value : null;
		var isAdmin = root.TryGetProperty("isAdmin", out var admin) && admin.ValueKind == System.Text.Json.JsonValueKind.True;
		var isManager = root.TryGetProperty("isManager", out var manager) && manager.ValueKind == System.Text.Json.JsonValueKind.True;
		if (success
			&& (string.IsNullOrWhiteSpace(login)
				|| string.IsNullOrWhiteSpace(token)
				|| !expiresAt.HasValue
				|| expiresAt.Value <= DateTimeOffset.UtcNow))
			throw new IOException("Serwer zwrocil niekompletne potwierdzenie konta.");
		return new TeacherAuthPreviewResult(success, text, login, token, expiresAt, isAdmin, isManager);
	}

	/// <summary>
	/// The 18-second limit is linked to the caller's token and covers connect, TLS, the device
	/// handshake and the reply together. Everything is disposed on return; the parsed JsonDocument
	/// does not depend on the stream.
	/// </summary>
	private static async Task<System.Text.Json.JsonDocument> SendRawAccountRequestAsync(
		object message,
		CancellationToken cancellationToken)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(TimeSpan.FromSeconds(18));
		var token = timeout.Token;
		using var client = new System.Net.Sockets.TcpClient { NoDelay = true };
		await client.ConnectAsync(SignalClient.ServerHost, SignalClient.ServerPort, token);
		using var tls = new System.Net.Security.SslStream(
			client.GetStream(),
			false,
			SignalClient.ValidateServerCertificate);
		await tls.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions
		{
			TargetHost = SignalClient.ServerHost,
			EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
			CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
		}, token);
		// UTF-8 without a BOM keeps the first line free of a byte-order mark. leaveOpen lets the
		// tls using dispose the stream, and AutoFlush sends each line immediately.
		using var reader = new StreamReader(tls, new System.Text.UTF8Encoding(false), false, 16 * 1024, leaveOpen: true);
		using var writer = new StreamWriter(tls, new System.Text.UTF8Encoding(false), 16 * 1024, leaveOpen: true) { AutoFlush = true };
		// The hello, challenge and proof lines must travel on this same reader and writer before
		// the response is read.
		var prepared = await TeacherDeviceKey.PrepareAsync(reader, writer, message, token);
		var json = System.Text.Json.JsonSerializer.Serialize(prepared);
		await writer.WriteLineAsync(json.AsMemory(), token);
		var line = await reader.ReadLineAsync(token);
		// Null means the server closed the connection. Replies over 256 KiB are refused, though
		// only after the whole line has been read.
		if (line is null || line.Length > 256 * 1024) throw new IOException("Serwer nie zwrocil poprawnej odpowiedzi logowania.");
		return System.Text.Json.JsonDocument.Parse(line);
	}

	/// <summary>
	/// Returns a value only for string-valued properties; numbers, booleans and JSON null all give
	/// null.
	/// </summary>
	internal static string? Read(System.Text.Json.JsonElement root, string property)
		=> root.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
			? value.GetString()
			: null;
}
