namespace MeldaLix.Domain.Enums;

/// <summary>Status of one pipeline step on an AR analysis session.</summary>
public enum ArValidationStepStatus
{
    Pending,
    Blocked,
    AwaitingClientInput,
    AwaitingFsModeSelection,
    AwaitingCustomFeeScheduleUpload,
    Completed,
    Passed
}
