/*
 * Asks a receiver to reply with a SortDescription, and can also carry a SortDescription of its own
 * in the SortDescription property. The parameterless Create leaves that property null.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.ComponentModel;

namespace CircuitToolsV3.Implementations.Messages;

public class SortDescriptionRequestMessage : RequestMessage<SortDescription>
{
    private SortDescriptionRequestMessage() { }

    private SortDescriptionRequestMessage(SortDescription sortDescription)
    {
        SortDescription = sortDescription;
    }

    public static SortDescriptionRequestMessage Create() => new SortDescriptionRequestMessage();
    public static SortDescriptionRequestMessage Create(SortDescription sortDescription) => new SortDescriptionRequestMessage(sortDescription);

    /// <summary>
    /// Kept apart from the reply in Response; non-null only when the one-argument Create built the
    /// message.
    /// </summary>
    public SortDescription? SortDescription { get; }
}
