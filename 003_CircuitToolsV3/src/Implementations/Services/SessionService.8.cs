/*
 * When a data file finishes loading and has a start/finish gate, runs circuit detection and then
 * saves the session's gates to settings. Each step goes through Execute and is awaited in that
 * order, so settings are written only after detection. Without a start/finish gate it does
 * nothing.
 */
using System.Threading.Tasks;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using Melmevo.DataSource;
using Melmevo.FileRoutines;

namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService : ServiceBase, ISessionService
{
    public async Task DataLoadCompletedAsync(MelmevoDataFile.ParsedData parsedData,
        ISessionModel? iSessionModel, SplitPoint? newStartFinish, SplitPoint? newFinish)
    {
        // Only dispatch if we have a valid SplitPoint
        if (newStartFinish is not null)
        {
            await Execute(() => DetectCircuit(parsedData, newStartFinish, newFinish));
            await Execute(() => SessionToSettings(iSessionModel));
        }
    }
}
