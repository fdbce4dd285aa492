/*
 * Wraps one stock movement for a ledger list, deriving its direction from the quantity's sign and
 * a French display label from its type.
 */
using System;
using System.Windows;
using CLICK.Application;
using CLICK.Domain;
using CLICK.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;

namespace CLICK.Desktop.ViewModels;

/// <summary>Une ligne du grand-livre des mouvements.</summary>
public sealed record MovementRow(StockMovement Movement)
{
    /// <summary>
    /// A zero quantity counts as incoming, since only negative quantities are outgoing.
    /// </summary>
    public bool IsIn => Movement.Quantity >= 0m;
    /// <summary>
    /// Any type not listed falls back to the enum member's name, so the label is never empty.
    /// </summary>
    public string TypeLabel => Movement.Type switch
    {
        StockMovementType.Sale => "Vente",
        StockMovementType.SaleCancellation => "Annulation de vente",
        StockMovementType.CustomerReturn => "Retour client",
        StockMovementType.Purchase => "Achat",
        StockMovementType.Receipt => "Entrée",
        StockMovementType.Issue => "Sortie",
        StockMovementType.Adjustment => "Correction",
        StockMovementType.Count => "Inventaire",
        StockMovementType.OpeningStock => "Stock initial",
        _ => Movement.Type.ToString()
    };
}
