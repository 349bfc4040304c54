/*
 * Groups several session-related messages: a sort-description request, session model and view
 * model broadcasts, a file-system path, a three-state flag, and payload-less import and export
 * signals. Each class hides its constructor behind Create. The two session model messages share a
 * payload type, so the class chosen alone decides which recipients are reached.
 */
using System.Diagnostics.CodeAnalysis;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

#region SortDescriptionRequest

/// <summary>
/// Asks a recipient to Reply with a SortDescription; the request can also carry a SortDescription
/// of its own.
/// </summary>
public class SortDescriptionRequest : RequestMessage<System.ComponentModel.SortDescription>
{
    #region Private Methods

    private SortDescriptionRequest()
    {
    }

    private SortDescriptionRequest(System.ComponentModel.SortDescription sortDescription)
    {
        SortDescription = sortDescription;
    }

    #endregion

    /// <summary>
    /// Nullable, so Create() leaves it null while Create(sortDescription) gives it a value;
    /// HasValue tells the two apart even when the supplied SortDescription is a default struct.
    /// </summary>
    public System.ComponentModel.SortDescription? SortDescription { get; }

    #region Public Methods

    public static SortDescriptionRequest Create()
    {
        return new SortDescriptionRequest();
    }

    public static SortDescriptionRequest Create(System.ComponentModel.SortDescription sortDescription)
    {
        return new SortDescriptionRequest(sortDescription);
    }

    #endregion
}

#endregion

#region SessionModelMessage

public class SessionModelMessage : ValueChangedMessage<ISessionModel>
{
    #region Private Methods

    private SessionModelMessage(ISessionModel iSessionModel) 
       : base(iSessionModel)
    {
    }

    public static SessionModelMessage Create(ISessionModel iSessionModel)
    {
        return new SessionModelMessage(iSessionModel);
    }
    #endregion
}
#endregion

#region SessionModelChangeMessage

/// <summary>
/// Same payload as SessionModelMessage, but recipients registered for that class never receive this
/// one.
/// </summary>
public class SessionModelChangeMessage : ValueChangedMessage<ISessionModel>
{
    #region Private Methods

    private SessionModelChangeMessage(ISessionModel iSessionModel) 
       : base(iSessionModel)
    {
    }

    public static SessionModelChangeMessage Create(ISessionModel iSessionModel)
    {
        return new SessionModelChangeMessage(iSessionModel);
    }
    #endregion
}
#endregion

#region FileSystemPathMessage

/// <summary>
/// The path string is forwarded unchanged; nothing here checks that it exists or is well formed.
/// </summary>
public class FileSystemPathMessage : ValueChangedMessage<string>
{
    #region Private Methods

    private FileSystemPathMessage(string filesystemPath) 
       : base(filesystemPath)
    {
    }

    public static FileSystemPathMessage Create(string filesystemPath)
    {
        return new FileSystemPathMessage(filesystemPath);
    }
    #endregion
}
#endregion

#region NullableFlagMessage

/// <summary>
/// Three states: Create(true) or Create(false) give a bool, while Create() sends null.
/// </summary>
public class NullableFlagMessage : ValueChangedMessage<bool?>
{
    #region Private Methods

    private NullableFlagMessage(bool? value) 
       : base(value)
    {
    }

    public static NullableFlagMessage Create(bool value)
    {
        return new NullableFlagMessage(value);
    }

    public static NullableFlagMessage Create()
    {
        return new NullableFlagMessage(null);
    }
    #endregion
}
#endregion

#region SessionViewModelMessage

public class SessionViewModelMessage : ValueChangedMessage<ISessionViewModel>
{
    #region Private Methods

    private SessionViewModelMessage(ISessionViewModel value) 
       : base(value)
    {
    }
    #endregion

    #region Public Methods

    public static SessionViewModelMessage Create(ISessionViewModel iSessionViewModel)
    {
        return new SessionViewModelMessage(iSessionViewModel);
    }
    #endregion
}
#endregion

#region ImportMessage

/// <summary>
/// The import and export signals below carry no data; their type is the whole message.
/// </summary>
public class ImportMessage
{
    private ImportMessage()
    {
    }

    public static ImportMessage Create()
    {
        return new ImportMessage();
    }
}
#endregion

#region ExportMessage

public class ExportMessage
{
    #region Private Methods

    private ExportMessage()
    {
    }
    #endregion

    #region Public Methods
    public static ExportMessage Create()
    {
        return new ExportMessage();
    }
    #endregion
}
#endregion
