/*
 * Reads the operating system's locale (the user's regional format), independent of the culture
 * the program runs in.
 */
using System.Globalization;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface ILocaleService
    {
        CultureInfo GetOsCulture();
    }
}
