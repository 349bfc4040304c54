/*
 * Classifies a lap as normal, ideal, multi or all, with explicit values 0 to 3.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum LapType
	{
		Normal = 0,
		Ideal = 1,
		Multi = 2,
		All = 3,
	}
}
