/*
 * Declares the public video service contract for adding, seeking, synchronising and removing video
 * player view models by lap or session key. It implements IRecipient for eight message types, so
 * it must also handle each of those messages sent through the CommunityToolkit messenger.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LibVLCSharp;
using System.Windows;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface IVideoService : IInitializeService,
        IRecipient<PlayerStateChangedMessage>,
        IRecipient<PlayerStateChangedMessage2>,
        IRecipient<UnitSignalMessage>,
        IRecipient<PlaybackRateChangedMessage>,
        IRecipient<IncrementOrDecrementMessage>,
        IRecipient<SynchTimeChangedMessage>,
        IRecipient<StateToggledMessage>,
        IRecipient<SettingsValuesMessage>
    {
        /// <summary>
        /// newCurrentCombinedTimeMilliseconds is a long that defaults to 0, the same
        /// combined-millisecond unit that SeekPlayer takes.
        /// </summary>
        IVideoPlayerViewModel AddPlayer(ILapModel iLapModel, ILapViewModel iLapViewModel, List<double> aviTimes, long newCurrentCombinedTimeMilliseconds = 0);
        void RemovePlayer(string key);
        void RemoveAllPlayers();
        void InstantiateMediaPlayer(IVideoPlayerViewModel iVideoPlayerViewModel, ILapModel iLapModel, FrameworkElement control);
        Task SetControllingPlayer(string lapKey);
        /// <summary>
        /// Takes the same message type this interface also receives through IRecipient, and returns
        /// a Task so the handling can be awaited.
        /// </summary>
        Task HandleChangePlayerState(PlayerStateChangedMessage message);
        void ApplyLapColoursToPlayers(List<ILapViewModel> selectedLaps);
        /// <summary>
        /// sourceSessionIndex is nullable, so null is an accepted argument.
        /// </summary>
        void CreateIdealLapVideo(int? sourceSessionIndex);
        IVideoFileInfo GetVideoInfo(string videoPath);
        void SetAspectRatio(double aspectRatio);
        void RemoveSession(string sessionKey);
        void SetPlaybackRate(float playbackRate);
        /// <summary>
        /// aviFileIndex defaults to 0, the first file, when the caller does not give one.
        /// </summary>
        void SeekPlayer(IVideoPlayerViewModel iVideoPlayerViewModel, long timeInCombinedMilliseconds, int aviFileIndex = 0);
        void SynchCompareLapVideosToReferenceLap();
        void ObtainVideoInformation(ISessionModel iSessionModel);
        string GetExpectedVideoFilename(ISessionModel iSessionModel, bool isIdeal);
        IVideoPlayerViewModel GetControllingPlayerViewModel();
        IVideoPlayerViewModel GetVideoPlayerViewModelMatchingKey(string key);
    }
}
