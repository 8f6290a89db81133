namespace MeldaLix.Domain.Enums;

/// <summary>How fee schedules are applied in a session; CustomClientFeeSchedule is "Mode 2".</summary>
public enum FeeScheduleApplicationMode
{
    Standard,
    CustomClientFeeSchedule
}
