using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message indicating a change of value of a folder path
    /// </summary>
    public class FolderPathChangedMessage : ValueChangedMessage<string>
    {
        private FolderPathChangedMessage(string folderPath)
            : base(folderPath)
        {
        }

        /// <summary>
        /// Creates a new <see cref="FolderPathChangedMessage"/> with a string value of the folder path
        /// </summary>
        /// <param name="folderPath">The folder path</param>
        /// <returns>A new <see cref="FolderPathChangedMessage"/> instance.</returns>
        public static FolderPathChangedMessage Create(string folderPath)
        {
            return new FolderPathChangedMessage(folderPath);
        }
    }
}
