/*
 * Organization-level settings: whether all users must use MFA, and the inactivity timeout in
 * minutes.
 */
namespace MeldaLix.Domain.Entities;

public class OrganizationSetting
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public bool MfaRequiredForAllUsers { get; set; }
    public int InactivityTimeoutMinutes { get; set; }
}
