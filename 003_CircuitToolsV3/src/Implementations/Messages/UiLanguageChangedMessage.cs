using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message indicating a change in the selected UI language value.
    /// </summary>
    public class UiLanguageChangedMessage : ValueChangedMessage<UiCulture>
    {
        private UiLanguageChangedMessage(UiCulture language)
            : base(language)
        {
        }

        /// <summary>
        /// Creates a new <see cref="UiLanguageChangedMessage"/> with the input value.
        /// </summary>
        /// <param name="language">The desired UI language to indicate the desired language has changed to.</param>
        /// <returns>A new <see cref="UiLanguageChangedMessage"/> instance indicating the language has changed value.</returns>
        public static UiLanguageChangedMessage Create(UiCulture language)
        {
            return new UiLanguageChangedMessage(language);
        }
    }
}
