/*
 * Declares settable version strings for the application, the circuit database and LibVLC, along
 * with the IFontSize members.
 */
namespace CircuitToolsV3.Interfaces.ViewModels
{
   public interface IAboutViewModel : IFontSize
   {
       #region Properties
       string VersionString { get; set; }
       string CircuitDatabaseVersionString { get; set; }
       string LibVlcVersionString { get; set; }
       #endregion
   }
}
