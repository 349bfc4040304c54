// Replacement written for this project: the served service-locator packages do not take
// MVVM Light's SimpleIoc (it implements no IServiceLocator in MvvmLightLibsStd10).
using GalaSoft.MvvmLight.Ioc;

namespace Microsoft.Practices.ServiceLocation
{
    /// <summary>
    /// Process-wide access to the container that <see cref="SetLocatorProvider"/> names.
    /// </summary>
    public static class ServiceLocator
    {
        private static Func<SimpleIoc> _provider;

        public static SimpleIoc Current =>
            (_provider ?? throw new InvalidOperationException("ServiceLocator.SetLocatorProvider has not been called."))();

        public static void SetLocatorProvider(Func<SimpleIoc> provider)
        {
            _provider = provider;
        }
    }
}
