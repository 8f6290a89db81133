/*
 * One phone number of a payer, linked by PayerId, with an optional label.
 */
namespace MeldaLix.Domain.Entities;

public class PayerPhone
{
    public Guid Id { get; set; }
    public Guid PayerId { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Label { get; set; }
}
