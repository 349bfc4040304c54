/*
 * Combines Initialize and handling of file-system path messages with reading session information
 * from a data file section and saving it for a named VBO file.
 */
using CircuitTools;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.FileRoutines.MelmevoDataFile.File;

namespace CircuitToolsV3.Interfaces.Services;

public interface ICustomVboOpenDialogueService : IInitializeService, IRecipient<FileSystemPathMessage>
{
    void ReadSessionInformation(SessionInformationViewModel data, Section sessionDataSection);

    void SaveSessionInformation(string vboFileName, SessionInformationViewModel sessionInformation);
}
