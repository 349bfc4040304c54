/*
 * Holds a file-import message and a session-index message.
 */
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FileImportMessage : ValueChangedMessage<string[]>
{
    /// <summary>
    /// Starts as an empty, settable list, so recipients can add failures during delivery and the
    /// sender can read them back once Send returns.
    /// </summary>
    public List<IFailureMessage> FailureMessages { get; set; } = [];

    #region Public Methods

    private FileImportMessage(string[] filenames) 
       : base(filenames)
    {
    }

    public static FileImportMessage Create(string[] filenames)
    {
        return new FileImportMessage(filenames);
    }
    #endregion
}

/// <summary>
/// Value is nullable, so a null index can be sent as distinct from any number.
/// </summary>
public class SessionIndexMessage : ValueChangedMessage<int?>
{
    #region Public Methods

    private SessionIndexMessage(int? sessionIndex) 
       : base(sessionIndex)
    {
    }

    public static SessionIndexMessage Create(int? sessionIndex)
    {
        return new SessionIndexMessage(sessionIndex);
    }
    #endregion
}
