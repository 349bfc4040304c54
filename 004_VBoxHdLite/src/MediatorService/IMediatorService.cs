/*
 * Declares conversion of settings between the domain model and a byte array, and reports the
 * vehicle and start/finish database versions.
 */
using System;
using VBoxHdLite.Model;

namespace VBoxHdLite.MediatorService
{
    public interface IMediatorService
    {
        SettingsModel LoadFromByteArray(byte[] binaryRepresentation);
        byte[] SaveToByteArray(SettingsModel settingsModel);

        string VehicleDatabaseVersion { get; }

        Version StartFinishDatabaseVersion { get; }
    }
}
