/*
 * Checks signed licence files and the licence service. LicenseCodec signs a LicenseData with an
 * ECDsa P-256 key and verifies it against a PEM public key, and Validate maps each input to a
 * LicenseStatus. Service builds a LicenseService per test with the test key, a fixed machine code
 * and a trial backup path inside the test folder. The tests then cover the trial period, a clock
 * set back, importing a licence and importing a revocation. Anything signed with _otherKey must
 * fail verification.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using CLICK.Application;
using CLICK.Domain;
using CLICK.Licensing;

namespace CLICK.Tests;

public sealed class LicenseTests : IDisposable
{
    private const string Machine = "AAAA-BBBB-CCCC-DDDD";
    private static readonly DateTime Now = new(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// _key signs the licences that should be accepted; its public half, exported as PEM, is used
    /// for verification.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private string Pem => _key.ExportSubjectPublicKeyInfoPem();

    public void Dispose()
    {
        _key.Dispose();
        _otherKey.Dispose();
    }

    /// <summary>
    /// Builds a licence valid from ten days before to ten days after the local date of nowUtc,
    /// issued ten days before, for the given machine.
    /// </summary>
    private static LicenseData For(DateTime nowUtc, string machine = Machine)
    {
        var today = DateOnly.FromDateTime(nowUtc.ToLocalTime());
        return new LicenseData
        {
            ShopName = "Boutique", MachineCode = machine, StartDate = today.AddDays(-10),
            ExpiryDate = today.AddDays(10), IssuedAtUtc = nowUtc.AddDays(-10),
        };
    }

    private string Sign(LicenseData data, ECDsa? by = null) => LicenseCodec.Sign(data, by ?? _key);

    /// <summary>
    /// A new service over the same TestData sees what an earlier one stored, which the tests use to
    /// check persistence.
    /// </summary>
    private LicenseService Service(TestData data) =>
        new(data.Paths, data.Get<SettingsService>(), data.Clock)
        {
            PublicKeyPem = Pem, MachineCodeProvider = () => Machine,
            TrialBackupPath = Path.Combine(data.Paths.Root, "demo.dat"),
        };

    private async Task<string> FileAsync(TestData data, LicenseData licence, ECDsa? by = null)
    {
        // A random name keeps each signed file apart within the test folder.
        var path = Path.Combine(data.Paths.Root, Guid.NewGuid().ToString("N") + ".clicklic");
        await File.WriteAllTextAsync(path, Sign(licence, by));
        return path;
    }

    [Fact]
    public void Signed_licence_verifies_back_to_its_payload()
    {
        var licence = For(Now);
        Assert.Equal(licence, LicenseCodec.Verify(Sign(licence), Pem));
    }

    [Fact]
    public void Validate_reports_each_status()
    {
        var today = DateOnly.FromDateTime(Now.ToLocalTime());
        var good = For(Now);
        // This licence differs only by a new LicenseId, which is passed to Validate as the revoked
        // list.
        var revoked = good with { LicenseId = Guid.NewGuid() };
        // Copies in the payload of a licence with the farthest expiry while keeping the original
        // signature, so the signature no longer matches.
        var tampered = JsonNode.Parse(Sign(good))!;
        tampered["Payload"] = JsonNode.Parse(Sign(good with { ExpiryDate = DateOnly.MaxValue }))!["Payload"]!
            .GetValue<string>();

        (string? File, DateTime? LastSeen, LicenseStatus Expected)[] cases =
        [
            (null, null, LicenseStatus.Missing),
            ("{not a licence", null, LicenseStatus.InvalidSignature),
            (tampered.ToJsonString(), null, LicenseStatus.InvalidSignature),
            (Sign(good, _otherKey), null, LicenseStatus.InvalidSignature),
            (Sign(new LicenseData { Kind = LicenseDocumentKind.Revocation, RevokedLicenseId = good.LicenseId }), null,
                LicenseStatus.InvalidSignature),
            (Sign(good with { MachineCode = "ZZZZ-BBBB-CCCC-DDDD" }), null, LicenseStatus.WrongMachine),
            (Sign(revoked), null, LicenseStatus.Revoked),
            (Sign(good), Now.AddHours(3), LicenseStatus.ClockTampered),
            (Sign(good with { IssuedAtUtc = Now.AddDays(2) }), null, LicenseStatus.ClockTampered),
            (Sign(good with { StartDate = today.AddDays(1) }), null, LicenseStatus.NotYetValid),
            (Sign(good with { ExpiryDate = today.AddDays(-1) }), null, LicenseStatus.Expired),
            // Code machine sans casse, dernier jour inclus, petit recul d'horloge toléré.
            (Sign(good with { MachineCode = Machine.ToLowerInvariant(), ExpiryDate = today }), Now.AddHours(1),
                LicenseStatus.Valid),
        ];

        // Traced: no file gives Missing. Malformed JSON, a swapped payload, another key and a
        // revocation document passed as a licence all give InvalidSignature. A last-seen time
        // three hours ahead, or an issue time two days ahead, gives ClockTampered. The last case
        // shows that machine code case is ignored, the expiry day itself counts, and a last-seen
        // time one hour ahead is tolerated.
        Assert.Equal(cases.Select(c => c.Expected),
            cases.Select(c => LicenseCodec.Validate(c.File, Machine, Now, c.LastSeen, [revoked.LicenseId], Pem).Status));
    }

    [Fact]
    public async Task Trial_runs_15_days_and_its_start_survives_deleting_the_setting()
    {
        using var data = await TestData.StartAsync();
        var service = Service(data);

        // With no licence installed, the first check starts a demo with 15 days left on the
        // clock's current date.
        var trial = await service.CheckAsync();
        Assert.True(trial.IsValid);
        Assert.True(trial.Data!.IsDemo);
        Assert.True(service.IsTrial);
        Assert.Equal(15, trial.DaysLeft(data.Clock.Now.LocalDateTime));

        // Début effacé des réglages et du dossier des données : la copie de secours le garde.
        await data.Get<SettingsService>().SetRawAsync("Demo.StartUtc", null);
        File.Delete(Path.Combine(data.Paths.DataDir, "demo.anchor"));
        data.Clock.Advance(TimeSpan.FromDays(16));

        // A fresh service, 16 days after the preserved start, reports TrialExpired rather than
        // starting a new trial.
        var expired = await Service(data).CheckAsync();
        Assert.Equal(LicenseStatus.TrialExpired, expired.Status);
        Assert.False(expired.IsValid);
    }

    [Fact]
    public async Task Trial_detects_a_clock_set_back()
    {
        using var data = await TestData.StartAsync();
        var service = Service(data);
        await service.CheckAsync();

        // Moving the clock back three hours after a check counts as tampering, and the service
        // then no longer reports a trial.
        data.Clock.Advance(TimeSpan.FromHours(-3));

        Assert.Equal(LicenseStatus.ClockTampered, (await service.CheckAsync()).Status);
        Assert.False(service.IsTrial);
    }

    [Fact]
    public async Task Imported_licence_is_installed_then_revoked()
    {
        using var data = await TestData.StartAsync();
        var service = Service(data);
        // Dates come from the test clock, not the fixed Now, so they match what the service sees.
        var licence = For(data.Clock.GetUtcNow().UtcDateTime);

        var check = await service.ImportAsync(await FileAsync(data, licence));
        Assert.Equal(LicenseStatus.Valid, check.Status);
        Assert.Equal(licence, check.Data);
        // A valid import writes the licence to LicensePath and ends the trial.
        Assert.True(File.Exists(data.Paths.LicensePath));
        Assert.False(service.IsTrial);

        var revocation = new LicenseData { Kind = LicenseDocumentKind.Revocation, RevokedLicenseId = licence.LicenseId };
        // A revocation for the installed licence's id gives Revoked, and a fresh service still
        // reports Revoked, so the revocation is stored.
        Assert.Equal(LicenseStatus.Revoked, (await service.ImportAsync(await FileAsync(data, revocation))).Status);
        Assert.Equal(LicenseStatus.Revoked, (await Service(data).CheckAsync()).Status);
    }

    [Fact]
    public async Task Import_refuses_other_machine_or_other_key()
    {
        using var data = await TestData.StartAsync();
        var service = Service(data);
        var now = data.Clock.GetUtcNow().UtcDateTime;

        // Both imports throw BusinessException and leave no licence file behind.
        await Assert.ThrowsAsync<BusinessException>(async () =>
            await service.ImportAsync(await FileAsync(data, For(now, "ZZZZ-BBBB-CCCC-DDDD"))));
        await Assert.ThrowsAsync<BusinessException>(async () =>
            await service.ImportAsync(await FileAsync(data, For(now), _otherKey)));

        Assert.False(File.Exists(data.Paths.LicensePath));
    }
}
