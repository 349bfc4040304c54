/*
 * Gets parsed data by file name with an optional failure message, removes entries, and finds an
 * index by key.
 */
using CircuitToolsV3.Interfaces.Classes;
using static Melmevo.FileRoutines.MelmevoDataFile;

namespace CircuitToolsV3.Interfaces.Services;
public interface IDataService
{
    ParsedData Get(string filename, out IFailureMessage? iFailureMessage);
    void Remove(string filename);
    int GetIndex(string keyValue);
}
