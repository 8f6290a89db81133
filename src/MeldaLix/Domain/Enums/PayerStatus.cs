namespace MeldaLix.Domain.Enums;

/// <summary>Status of payers and plans; Active is compared as the integer 1.</summary>
public enum PayerStatus
{
    Active = 1
}
