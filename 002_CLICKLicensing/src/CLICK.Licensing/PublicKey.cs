namespace CLICK.Licensing;

/// <summary>
/// Clé publique ECDSA P-256 embarquée dans l'exécutable.
/// </summary>
public static class PublicKey
{
    public const string Pem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOcU3iinygbPxQr38Lvj2l0sVl/qW\n" +
        "M3myp2a3mfQ+MFci3wLqE4VufW4epJTGW+7dfbcgfXBqb4k7ZIZ4PnrXmw==\n" +
        "-----END PUBLIC KEY-----";
}
