/*
 * FileNameMessage and SelectedFileMessage both carry a file name string, and only the class
 * decides which recipients get it. Create is the only factory for each.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FileNameMessage : ValueChangedMessage<string>
{
    #region Public Methods

    private FileNameMessage(string filename) 
       : base(filename)
    {
    }

    public static FileNameMessage Create(string filename)
    {
        return new FileNameMessage(filename);
    }
    #endregion
}

public class SelectedFileMessage : ValueChangedMessage<string>
{
    #region Public Methods

    private SelectedFileMessage(string filename) 
       : base(filename)
    {
    }

    public static SelectedFileMessage Create(string filename)
    {
        return new SelectedFileMessage(filename);
    }
    #endregion
}
