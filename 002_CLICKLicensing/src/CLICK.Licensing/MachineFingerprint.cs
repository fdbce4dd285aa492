/*
 * Derives a short machine code from a SHA-256 hash of local identifiers. On Windows it hashes the
 * registry MachineGuid, the first processor's name and the system volume serial number; elsewhere
 * it hashes only the machine name. Format turns the hash into four dash-separated groups of four
 * characters, and IsWellFormed checks that shape.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CLICK.Licensing;

/// <summary>
/// Empreinte matérielle de la machine, uniquement dérivée en local.
/// Sous Windows on combine le MachineGuid, le numéro de série du volume système et le
/// nom du CPU.
/// </summary>
public static class MachineFingerprint
{
    // Alphabet sans caractères ambigus (pas de I, O, 0, 1).
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string? rootPathName,
        System.Text.StringBuilder? volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        System.Text.StringBuilder? fileSystemNameBuffer, int nFileSystemNameSize);

    public static string Compute()
    {
        if (!OperatingSystem.IsWindows())
            return Format(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

        string machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "") as string ?? "";
        string cpu = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString", "") as string ?? "";
        // A failed volume call yields 0, so the code is still computed.
        uint volume = SystemVolumeSerial();

        byte[] raw = Encoding.UTF8.GetBytes($"CLICK|{machineGuid}|{volume}|{cpu.Trim()}");
        return Format(SHA256.HashData(raw));
    }

    public static string Format(byte[] hash)
    {
        var sb = new StringBuilder();
        // Needs at least 16 bytes; a SHA-256 hash has 32, and only the first 16 are used.
        for (int i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            // 256 is a multiple of 32, so each character is equally likely; byte 200 gives 200 %
            // 32 = 8, which is 'J'.
            sb.Append(Alphabet[hash[i] % Alphabet.Length]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 19 is 16 characters plus 3 dashes.
    /// </summary>
    public static bool IsWellFormed(string code)
        => code.Length == 19 && code.Split('-').All(p => p.Length == 4 && p.All(Alphabet.Contains));

    private static uint SystemVolumeSerial()
    {
        string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        return GetVolumeInformation(root, null, 0, out uint serial, out _, out _, null, 0)
            ? serial : 0;
    }
}
