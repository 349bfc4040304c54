/*
 * Codes why loading a session failed, with explicit values 0 to 8 and None as 0.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum FailureType
	{
		None						= 0,
		ChannelsMissing				= 1,
		NotCompatibleWithExisting	= 2,
		CircuitNotRecognised		= 3,
		NoLapsDetected				= 4,
		FileNotFound				= 5,
		FileStartFinishNoLaps		= 6,
		NoValidGpsData				= 7,
		LoadFailed					= 8,
	}
}
