// Written for this project: the tests in tests/CircuitToolsV3.Tests read the lap data the program
// keeps internal (LapData).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CircuitToolsV3.Tests")]
