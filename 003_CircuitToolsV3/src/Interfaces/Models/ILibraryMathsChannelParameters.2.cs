/*
 * Stores maths channel parameters as doubles keyed by MathsChannelParameters. Populate passes each
 * pair through SetParameter, so an empty dictionary changes nothing and a null one throws when
 * enumerated.
 */
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Models
{
    public interface ILibraryMathsChannelParameters
    {
        void SetParameter(MathsChannelParameters key, double value);

        double GetParameter(MathsChannelParameters key);

        Dictionary<MathsChannelParameters, double> ParameterMappings { get; set; }

        public void Populate(Dictionary<MathsChannelParameters, double> data)
        {
            foreach (var kvp in data)
            {
                SetParameter(kvp.Key, kvp.Value);
            }
        }
    }
}
