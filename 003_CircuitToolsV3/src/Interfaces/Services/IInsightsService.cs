/*
 * Produces driving insights for a lap of a session, optionally opening the view at a named corner.
 * It also reports a severity per corner name, writes braking-event notes into a session and
 * rebuilds the session hull.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Interfaces.Services;
public interface IInsightsService
{
    void GenerateInsights(ISessionModel iSessionModel, ILapModel iLapModel, bool showView = true, string? targetCornerName = null, bool updateViewModel = true);
    void OpenInsightsAtCorner(string cornerName);
    IReadOnlyDictionary<string, CornerInsightSeverity> GetCornerSeverities();
    void CommitEventNotesToSession(ISessionModel iSessionModel, IReadOnlyList<BrakingEvent>? brakingEvents);
    void RegenerateSessionHull(ISessionModel iSessionModel);
}
