/*
 * One postal address of a payer, linked by PayerId. Street, city, state and ZIP are required; the
 * second line and the label are optional.
 */
namespace MeldaLix.Domain.Entities;

public class PayerAddress
{
    public Guid Id { get; set; }
    public Guid PayerId { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Zip { get; set; } = string.Empty;
    public string? Label { get; set; }
}
