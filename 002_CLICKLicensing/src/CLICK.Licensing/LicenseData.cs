using System.Text.Json.Serialization;

namespace CLICK.Licensing;

public enum LicenseDocumentKind
{
    License = 1,
    Revocation = 2
}

/// <summary>
/// Charge utile d'une licence (ou d'une révocation), sérialisée en JSON puis signée.
/// Le fichier .lic contient cette charge + sa signature ECDSA P-256.
/// </summary>
public sealed record LicenseData
{
    public LicenseDocumentKind Kind { get; init; } = LicenseDocumentKind.License;

    public Guid LicenseId { get; init; } = Guid.NewGuid();

    /// <summary>Nom de la boutique / du client.</summary>
    public string ShopName { get; init; } = "";

    /// <summary>Nom du propriétaire / personne de contact.</summary>
    public string OwnerName { get; init; } = "";

    /// <summary>Empreinte de la machine au format AAAA-AAAA-AAAA-AAAA (voir MachineFingerprint).</summary>
    public string MachineCode { get; init; } = "";

    /// <summary>Date de début d'utilisation de la licence (incluse).</summary>
    public DateOnly StartDate { get; init; }

    /// <summary>Date de fin (incluse). <see cref="DateOnly.MaxValue"/> = licence à vie.</summary>
    public DateOnly ExpiryDate { get; init; }

    /// <summary>Horodatage UTC de l'émission, utilisé pour le contrôle de recul d'horloge.</summary>
    public DateTime IssuedAtUtc { get; init; }

    public string Edition { get; init; } = "Pro";

    /// <summary>Licence révoquée par ce fichier (uniquement pour Kind = Revocation).</summary>
    public Guid? RevokedLicenseId { get; init; }

    /// <summary>Nom de l'édition de démonstration.</summary>
    public const string DemoEdition = "Démo";

    [JsonIgnore]
    public bool IsLifetime => ExpiryDate == DateOnly.MaxValue;

    [JsonIgnore]
    public string ExpiryLabel => IsLifetime ? "à vie" : $"jusqu'au {ExpiryDate:dd/MM/yyyy}";

    [JsonIgnore]
    public bool IsDemo => Edition == DemoEdition;
}

public enum LicenseStatus
{
    Valid,
    Missing,
    InvalidSignature,
    WrongMachine,
    NotYetValid,
    Expired,
    ClockTampered,
    Revoked,
    TrialExpired
}

public sealed record LicenseCheck(LicenseStatus Status, LicenseData? Data)
{
    public bool IsValid => Status == LicenseStatus.Valid;

    public int? DaysLeft(DateTime nowLocal)
        => Data is { IsLifetime: false } d ? d.ExpiryDate.DayNumber - DateOnly.FromDateTime(nowLocal).DayNumber : null;

    public string Message => Status switch
    {
        LicenseStatus.Valid => "Licence active",
        LicenseStatus.Missing => "Aucune licence installée",
        LicenseStatus.InvalidSignature => "Fichier de licence invalide ou modifié",
        LicenseStatus.WrongMachine => "Cette licence appartient à un autre ordinateur",
        LicenseStatus.NotYetValid => "Licence pas encore valide",
        LicenseStatus.Expired => "Licence expirée",
        LicenseStatus.ClockTampered => "Horloge système incohérente (date reculée)",
        LicenseStatus.Revoked => "Licence révoquée",
        LicenseStatus.TrialExpired => "Période d'essai terminée",
        _ => Status.ToString()
    };
}
