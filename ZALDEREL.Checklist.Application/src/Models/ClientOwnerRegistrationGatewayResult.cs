/*
 * Pairs a gateway registration status with a token set that is null unless supplied.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record ClientOwnerRegistrationGatewayResult(
    ClientOwnerRegistrationGatewayStatus Status,
    ClientTokenSet? Tokens = null);
