/*
 * Reads session information from a data-file section into a view model and saves it back to a
 * named data file. It also handles FileSystemPathMessage messages.
 */
using CircuitTools;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;
using static Melmevo.FileRoutines.MelmevoDataFile.File;

namespace CircuitToolsV3.Interfaces.Services;
public interface ICustomVboOpenDialogueService : IInitializeService
{
    void ReadSessionInformation(SessionInformationViewModel data, Section sessionDataSection);
    void SaveSessionInformation(string vboFileName, SessionInformationViewModel sessionInformation);
}
