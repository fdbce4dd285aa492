/*
 * Holds optional name, phone, address and notes text in an immutable record compared by value.
 */
namespace CLICK.Application;

/// <summary>
/// Every text field accepts null, and IsActive is true unless the caller passes false.
/// </summary>
public sealed record PartyInput(string? Name, string? Phone, string? Address, string? Notes, bool IsActive = true);
