/*
 * Holds a single identifier property and nothing else.
 */
namespace MeldaLix.Domain.Entities;

public class Token
{
    public Guid Id { get; set; }
}
