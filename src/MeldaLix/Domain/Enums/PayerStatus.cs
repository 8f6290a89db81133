namespace MeldaLix.Domain.Enums;

/// <summary>Status of payers and plans.</summary>
public enum PayerStatus
{
    Active = 1
}
