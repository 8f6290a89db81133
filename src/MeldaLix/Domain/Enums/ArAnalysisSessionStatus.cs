/*
 * States of an AR analysis session, from its pending checks to Completed or Failed.
 */
namespace MeldaLix.Domain.Enums;

public enum ArAnalysisSessionStatus
{
    PendingClaimIntegrity,
    PendingPlanEnrollment,
    SessionPausedFacilityParticipation,
    AwaitingInput,
    Completed,
    Failed
}
