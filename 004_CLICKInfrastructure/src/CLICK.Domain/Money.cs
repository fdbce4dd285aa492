using System.Globalization;

namespace CLICK.Domain;

/// <summary>Montants : arrondi au centime et affichage en français (« 1 234,50 DA »).</summary>
public static class Money
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    public static string Format(this decimal amount, string currency = "DA") => $"{amount.ToString("N2", Fr)} {currency}";
}
