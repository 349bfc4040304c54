/*
 * Chooses how a session's friction circle hull is built, cardioid or grid concavity, each with a
 * localised label key.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum SessionHullAlgorithm
	{
		[LocalizableDescription(nameof(Resources.CoachFrictionCircleHullCardioid), typeof(Resources))]
		Cardioid,
		[LocalizableDescription(nameof(Resources.CoachFrictionCircleHullGridConcavity), typeof(Resources))]
		GridConcavity
	}
}
