using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CLICK.Licensing;

/// <summary>
/// Format de fichier de licence : un JSON « enveloppe » qui contient la charge utile (base64) et
/// sa signature ECDSA P-256 (base64).
/// </summary>
public static class LicenseCodec
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private sealed record Envelope(string Payload, string Signature);

    /// <summary>Signe une charge utile avec la clé privée (côté éditeur / outil serveur).</summary>
    public static string Sign(LicenseData data, ECDsa privateKey)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(data, Json);
        byte[] signature = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new Envelope(
            Convert.ToBase64String(payload), Convert.ToBase64String(signature)),
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Vérifie la signature ; retourne la charge utile ou null si invalide.</summary>
    public static LicenseData? Verify(string fileContent, string publicKeyPem)
    {
        try
        {
            Envelope? envelope = JsonSerializer.Deserialize<Envelope>(fileContent);
            if (envelope is null) return null;

            byte[] payload = Convert.FromBase64String(envelope.Payload);
            byte[] signature = Convert.FromBase64String(envelope.Signature);

            using ECDsa key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return null;

            return JsonSerializer.Deserialize<LicenseData>(Encoding.UTF8.GetString(payload), Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            return null; // fichier invalide
        }
    }

    /// <summary>Valide un fichier contre la machine courante et la date du jour.</summary>
    public static LicenseCheck Validate(
        string? fileContent,
        string machineCode,
        DateTime nowUtc,
        DateTime? lastSeenUtc,
        IReadOnlyCollection<Guid> revokedIds,
        string? publicKeyPem = null)
    {
        if (string.IsNullOrWhiteSpace(fileContent))
            return new LicenseCheck(LicenseStatus.Missing, null);

        LicenseData? data = Verify(fileContent, publicKeyPem ?? PublicKey.Pem);
        if (data is null || data.Kind != LicenseDocumentKind.License)
            return new LicenseCheck(LicenseStatus.InvalidSignature, null);

        if (!string.Equals(data.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase))
            return new LicenseCheck(LicenseStatus.WrongMachine, data);

        if (revokedIds.Contains(data.LicenseId))
            return new LicenseCheck(LicenseStatus.Revoked, data);

        // Anti-triche horloge : on refuse une date système reculée de plus de 2 heures
        // sous la date du dernier contrôle, ou antérieure de plus d'un jour à la date d'émission.
        if (lastSeenUtc is { } last && nowUtc < last.AddHours(-2))
            return new LicenseCheck(LicenseStatus.ClockTampered, data);
        if (data.IssuedAtUtc > nowUtc.AddDays(1))
            return new LicenseCheck(LicenseStatus.ClockTampered, data);

        DateOnly today = DateOnly.FromDateTime(nowUtc.ToLocalTime());
        if (today < data.StartDate) return new LicenseCheck(LicenseStatus.NotYetValid, data);
        if (today > data.ExpiryDate) return new LicenseCheck(LicenseStatus.Expired, data);
        return new LicenseCheck(LicenseStatus.Valid, data);
    }
}
