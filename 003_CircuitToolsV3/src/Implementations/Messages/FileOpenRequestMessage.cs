/*
 * Carries the file names to open as its Value, plus a FromInstanceService flag that the
 * one-argument Create sets to false. FailureMessages starts as an empty, settable list, and
 * FileLoadCompleted is an optional callback that stays null unless someone assigns it.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FileOpenRequestMessage : ValueChangedMessage<string[]> {
    private FileOpenRequestMessage(string[] filenames, bool fromInstanceService = false) : base(filenames) {
        FromInstanceService = fromInstanceService;
    }

    public List<CircuitToolsV3.Interfaces.Classes.IFailureMessage> FailureMessages { get; set; } = [];

    public bool FromInstanceService { get; }

    public Action? FileLoadCompleted { get; set; }

    public static FileOpenRequestMessage Create(string[] filenames) => new(filenames, false);

    public static FileOpenRequestMessage Create(string[] filenames, bool fromInstanceService) => new(filenames, fromInstanceService);
}
