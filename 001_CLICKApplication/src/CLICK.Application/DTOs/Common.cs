/*
 * Three plain enums whose members take default values counting up from zero.
 */
namespace CLICK.Application;

public enum PeriodKind
{
    Today,
    Yesterday,
    Week,
    Month,
    Year,
    Custom
}

public enum ImportRowStatus
{
    Ok,
    Error,
    Duplicate
}

public enum StockOperation
{
    Entry,
    Exit,
    Correction,
    Inventory
}
