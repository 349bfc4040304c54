/*
 * Keeps one process-wide Locator that points the CommonServiceLocator at MVVM Light's default
 * SimpleIoc container and fills it with the tool's services. Creating the instance registers
 * everything, while Reset empties the container and registers again, so later lookups get fresh
 * objects. Derived locators can add registrations by overriding RegisterTypes.
 */
using System.IO.Abstractions;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Practices.ServiceLocation;
using Melmevo.Core;
using Melmevo.Utilities;
using VBoxHdLite.DataAccess;
using VBoxHdLite.EepromModelConverter;
using VBoxHdLite.MediatorService;
using VBoxHdLite.Model;
using VBoxHdLite.Model.CAN;
using VBoxHdLite.Model.GNSS;
using VBoxHdLite.Model.LapTiming;

namespace VBoxHdLite
{
    public class Locator
    {
        /// <summary>
        /// Holds the lazily created singleton and is protected so that a derived locator can assign
        /// its own instance.
        /// </summary>
        protected static Locator instance;

        public static Locator Instance => instance ?? (instance = new Locator());

        protected Locator()
        {
            // Any code that resolves through ServiceLocator.Current is served by
            // SimpleIoc.Default, the same container filled below.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            RegisterTypes();
        }

        public void Reset()
        {
            // The container is emptied first so that registration starts clean and earlier cached
            // instances are dropped.
            Cleanup();

            RegisterTypes();
        }

        protected virtual void RegisterTypes()
        {
            RegisterCoreTypes();
        }

        protected void RegisterCoreTypes()
        {
            SimpleIoc.Default.Register<RandomWrapper>();
            SimpleIoc.Default.Register<TripleDESEncryption>();
            SimpleIoc.Default.Register<ICryptographyHandler, CryptographyHandler>();
            SimpleIoc.Default.Register<IMediatorService, BaseMediatorService>();
            SimpleIoc.Default.Register<SettingsModel>();
            SimpleIoc.Default.Register<OrientationSettings>();
            SimpleIoc.Default.Register<LogModeSettings>();
            SimpleIoc.Default.Register<GnssSettings>();
            SimpleIoc.Default.Register<GnssPreambleSettings>();
            SimpleIoc.Default.Register<CanSettings>();
            SimpleIoc.Default.Register<CanBusSettings>();
            SimpleIoc.Default.Register<CanSignalsSettings>();
            SimpleIoc.Default.Register<SerialSettings>();
            SimpleIoc.Default.Register<LapTimingSettingsModel>();
            SimpleIoc.Default.Register<IFileSystem, FileSystem>();
            // The container does not construct the logger; a factory hands back whatever
            // RLLogger.GetLogger returns.
            SimpleIoc.Default.Register<IRLLogger>(() => RLLogger.GetLogger());
            SimpleIoc.Default.Register<IDataAccessProviderWithCryptography, DataAccessProviderWithCryptography>();
            SimpleIoc.Default.Register<IDomainConverter, DomainConverter>();
        }

        public void Cleanup()
        {
            SimpleIoc.Default.Reset();
        }
    }
}
