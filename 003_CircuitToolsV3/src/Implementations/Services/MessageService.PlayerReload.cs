// Video handler of MessageService that the first commit's set (MessageService.Core.cs and the other pieces it came with) lacks: the player reload
// joined from MessageService.6.cs (left out of the build), adapted to the built names
// (ReloadPlayerMessage -> ReloadMediaPlayerMessage, ChangePlayerStateMessage -> PlayerStateChangeMessage).
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : IRecipient<ReloadMediaPlayerMessage>
{
    // A stalled player asks to be reloaded: it is rebuilt from its lap at its current combined time.
    public async void Receive(ReloadMediaPlayerMessage message)
    {
        ILapModel? lapModel = sessionService.GetLapModel(message.Value.Key);
        ILapViewModel? lapViewModel = lapModel == null ? null : sessionService.GetLapViewModel(lapModel.Key);
        if (lapModel == null || lapViewModel == null)
        {
            return;
        }

        await HandleReloadPlayerMessage(message, lapModel, lapViewModel,
            sessionService.GetAviTimesFromSessionContainingLap(lapViewModel.Key), message.Value.CombinedCurrentTimeMilliseconds);
    }

    /// <summary>
    /// Rebuilds the player whose key matches the message, from the supplied lap, AVI times and
    /// combined time. All players are paused only if one was playing.
    /// </summary>
    private async Task HandleReloadPlayerMessage(ReloadMediaPlayerMessage message,
                                                 ILapModel lapModel,
                                                 ILapViewModel lapViewModel,
                                                 List<double> aviTimes,
                                                 long currentCombinedTimeMilliseconds)
    {
#pragma warning disable CA1031 // Do not catch general exception types
        try
        {
            bool anyPlaying = false;
            await InvokeOnUiThreadAsync(() =>
            {
                anyPlaying = videoViewModel.Players.Any(p => p.State == PlayerState.Playing);
            });

            if (anyPlaying)
            {
                await videoService.HandleChangePlayerState(PlayerStateChangeMessage.Create(PlayerState.Paused));
            }

            await InvokeOnUiThreadAsync(() =>
            {
                // The slot is found before removal and compared ordinally by key. It is -1 when no
                // player has that key, in which case the new player is left wherever it lands.
                int slotIndex = videoViewModel.Players.ToList().FindIndex(p => string.Equals(p.Key, message.Value.Key));

                videoService.RemovePlayer(message.Value.Key);

                IVideoPlayerViewModel? newPlayer = videoService.AddPlayer(lapModel, lapViewModel, aviTimes, currentCombinedTimeMilliseconds);

                if (slotIndex >= 0 && newPlayer != null)
                {
                    int currentIndex = videoViewModel.Players.IndexOf(newPlayer);
                    // The new player is only moved backwards, restoring the players' order.
                    if (currentIndex >= 0 && currentIndex > slotIndex)
                    {
                        videoViewModel.Players.Move(currentIndex, slotIndex);
                    }
                }
            });
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e);
        }
#pragma warning restore CA1031 // Do not catch general exception types
    }
}
