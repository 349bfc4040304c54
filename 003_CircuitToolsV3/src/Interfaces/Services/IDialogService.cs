/*
 * Message boxes for errors and information. The contract is the one the device-settings library
 * (004, VBoxHdLite.IDialogService) declares; this program registers it under its own namespace.
 */
namespace CircuitToolsV3.Interfaces.Services
{
    public interface IDialogService : VBoxHdLite.IDialogService
    {
    }
}
