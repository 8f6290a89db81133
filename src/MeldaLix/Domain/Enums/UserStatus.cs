/*
 * User status values; Active is the only one defined.
 */
namespace MeldaLix.Domain.Enums;

public enum UserStatus
{
    Active
}
