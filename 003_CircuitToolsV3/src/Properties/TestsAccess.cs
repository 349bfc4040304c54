// Written for this project: the tests in tests/CircuitToolsV3.Tests read what the program keeps
// internal (LapData, SessionService.ToEcefSplitPoint).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CircuitToolsV3.Tests")]
