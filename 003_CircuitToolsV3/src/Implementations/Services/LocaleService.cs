/*
 * Reads the user's default locale name from Windows through a kernel32 call and turns it into a
 * CultureInfo. Initialize registers the service with the messenger so it receives UI language
 * change messages.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Services;

public class LocaleService : ServiceBase, ILocaleService, IInitializeService, IRecipient<UiLanguageChangedMessage>
{
    private const int LocaleName      = 0x5c;
    private const int LocaleUserDefault = 0x400;

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern int GetLocaleInfo(int             locale,
                                            int             lcType,
                                            StringBuilder   lpLcData,
                                            int             cchData);

    public CultureInfo GetOsCulture()
    {
        StringBuilder sbLocale = new StringBuilder(85);
        // The buffer's capacity is passed as the character limit, so the native call writes no
        // more than the StringBuilder can hold.
        GetLocaleInfo(LocaleUserDefault, LocaleName, sbLocale, sbLocale.Capacity);

        // The CultureInfo constructor throws CultureNotFoundException when the returned name is
        // not a known culture.
        return new CultureInfo(sbLocale.ToString());
    }

    #region IInitializeService

    public void Initialize()
    {
        Messenger.RegisterAll(this);
    }

    #endregion

    #region IRecipient<UiLanguageChangedMessage>

    public void Receive(UiLanguageChangedMessage message)
    {
    }

    #endregion
}
