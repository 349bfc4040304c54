/*
 * An empty message type whose Create factory returns a new instance on each call.
 */
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Views
{
    public class ResetReferenceLapMessage
    {
        public static ResetReferenceLapMessage Create() 
        {
            return new ResetReferenceLapMessage();
        }
    }
}
