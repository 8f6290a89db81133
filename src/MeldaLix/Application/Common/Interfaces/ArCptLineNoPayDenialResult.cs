/*
 * Holds the no-pay/denial category assigned to a single service line.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Common.Interfaces;

public record ArCptLineNoPayDenialResult(NoPayDenialCategory Category);
