/*
 * Proves a request comes from this machine by signing it with a persistent, non-exportable
 * 2048-bit RSA key held by Windows CNG under a fixed name. PrepareAsync runs a short exchange on
 * the caller's open connection: it sends a hello, reads a challenge carrying a 32-byte nonce, then
 * signs the nonce, machine name and Base64 request together. OpenKey reuses an existing key,
 * checking the software provider before the TPM. Only when neither has one does it create a key,
 * trying the TPM first.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PomocZdalna.Nauczyciel;

internal static class TeacherDeviceKey
{
	private const string KeyName = "AsystaZdalna.Teacher.Device.v1";
	private static readonly object Gate = new();
	private static readonly CngProvider Tpm = new("Microsoft Platform Crypto Provider");
	private static readonly CngProvider Software = CngProvider.MicrosoftSoftwareKeyStorageProvider;

	private static CngKey OpenKey()
	{
		lock (Gate)
		{
			// Checking software first means a machine that once fell back keeps that same key.
			if (CngKey.Exists(KeyName, Software)) return CngKey.Open(KeyName, Software);
			try
			{
				if (CngKey.Exists(KeyName, Tpm)) return CngKey.Open(KeyName, Tpm);
			}
			catch (CryptographicException)
			{
				// TPM can be absent, disabled or busy. The software fallback is permanent.
			}

			try
			{
				return Create(Tpm);
			}
			catch (CryptographicException)
			{
				// This computer has no available hardware protector for this RSA key.
				return Create(Software);
			}
		}
	}

	private static CngKey Create(CngProvider provider)
	{
		var parameters = new CngKeyCreationParameters
		{
			Provider = provider,
			ExportPolicy = CngExportPolicies.None,
			KeyUsage = CngKeyUsages.Signing,
		};
		parameters.Parameters.Add(new CngProperty(
			"Length",
			BitConverter.GetBytes(2048),
			CngPropertyOptions.None));
		try
		{
			// If creation fails because another process just made the key, the existing key is
			// opened instead.
			return CngKey.Create(CngAlgorithm.Rsa, KeyName, parameters);
		}
		catch (CryptographicException) when (CngKey.Exists(KeyName, provider))
		{
			// Another instance of the application generated the device key first.
			return CngKey.Open(KeyName, provider);
		}
	}

	internal static async Task<object> PrepareAsync(
		StreamReader reader,
		StreamWriter writer,
		object request,
		System.Threading.CancellationToken ct)
	{
		await writer.WriteLineAsync("{\"type\":\"device-hello-v1\"}".AsMemory(), ct);
		var challengeJson = await reader.ReadLineAsync(ct) ?? throw new IOException("Serwer nie obsługuje autoryzacji urządzeń.");
		using var doc = JsonDocument.Parse(challengeJson);
		if (doc.RootElement.GetProperty("type").GetString() != "device-challenge-v1")
			throw new IOException("Nieprawidłowe wyzwanie urządzenia.");
		var nonce = doc.RootElement.GetProperty("nonce").GetString() ?? "";
		// Invalid Base64 throws FormatException rather than IOException.
		if (Convert.FromBase64String(nonce).Length != 32)
			throw new IOException("Nieprawidłowe wyzwanie urządzenia.");

		var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request));
		var name = Environment.MachineName;
		return await Task.Run<object>(() =>
		{
			using var key = OpenKey();
			using var provider = new RSACng(key);
			var publicKey = Convert.ToBase64String(provider.ExportSubjectPublicKeyInfo());
			// The server must rebuild exactly this newline-joined string, so any change to its
			// order or prefix breaks verification.
			var message = "ASYSTA-DEVICE-V1\n" + nonce + "\n" + name + "\n" + payload;
			var signature = Convert.ToBase64String(provider.SignData(
				Encoding.UTF8.GetBytes(message),
				HashAlgorithmName.SHA256,
				RSASignaturePadding.Pkcs1));
			return new
			{
				type = "device-proof-v1",
				devicePublicKey = publicKey,
				deviceName = name,
				request = payload,
				signature,
			};
		}, ct);
	}
}
