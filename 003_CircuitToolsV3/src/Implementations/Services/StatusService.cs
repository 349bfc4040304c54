/*
 * Implementation of IStatusService (see there: the contract has no members yet).
 */
using CircuitToolsV3.Interfaces.Services;

namespace CircuitToolsV3.Implementations.Services;

public class StatusService : IStatusService
{
}
