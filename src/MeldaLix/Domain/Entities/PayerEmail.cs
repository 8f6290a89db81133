/*
 * One email address of a payer, linked by PayerId, with an optional label.
 */
namespace MeldaLix.Domain.Entities;

public class PayerEmail
{
    public Guid Id { get; set; }
    public Guid PayerId { get; set; }
    public string EmailAddress { get; set; } = string.Empty;
    public string? Label { get; set; }
}
