using System;
using System.Windows;
using CLICK.Application;
using CLICK.Domain;
using CLICK.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;

namespace CLICK.Desktop.ViewModels;

/// <summary>Une ligne du grand-livre des mouvements.</summary>
public sealed record MovementRow(StockMovement M)
{
    public bool IsIn => M.Quantity >= 0m;
    public string TypeLabel => M.Type switch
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
        _ => M.Type.ToString()
    };
}
