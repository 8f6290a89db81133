namespace MeldaLix.Domain.Enums;

/// <summary>Fee schedule category; the template accepts Medicare/UCR/MVA/WC/Custom.</summary>
public enum FeeScheduleCategory
{
    Medicare,
    Rcm,
    Ucr,
    Mva,
    Wc,
    Custom
}
