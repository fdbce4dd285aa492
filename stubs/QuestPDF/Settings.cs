// Remplaçant minimal de QuestPDF (non servi par NuGet ici) : réglages globaux (licence), seul membre appelé par ExportService.
namespace QuestPDF;

public static class Settings
{
    public static Infrastructure.LicenseType? License { get; set; }
}
