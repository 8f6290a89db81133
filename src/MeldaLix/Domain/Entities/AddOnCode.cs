/*
 * A CPT add-on code entry with its short description and active flag.
 */
namespace MeldaLix.Domain.Entities;

public class AddOnCode
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}
