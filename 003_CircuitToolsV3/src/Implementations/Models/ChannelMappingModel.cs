/*
 * Maps one NamedChannels key to a channel name and an optional MelmevoChannel. Assigning a
 * different Channel sets IsDirty, which sends a friendly-name request for Name through
 * IServiceHelper and clears the flag again when the message reports a response.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Models;

public class ChannelMappingModel : ObservableObject, IChannelMappingModel
{
	private string nameBackingField = string.Empty;
	private bool isDirtyBackingField = false;
	private MelmevoChannel? channelBackingField;
	private NamedChannels keyBackingField;

	public NamedChannels Key
	{
		get => keyBackingField;
		set => SetProperty(ref keyBackingField, value);
	}

	public string Name
	{
		get => nameBackingField;
		set => SetProperty(ref nameBackingField, value);
	}

	public bool IsDirty
	{
		get => isDirtyBackingField;
		set
		{
			// The request goes out only when the flag actually changes to true. The clear writes
			// the field directly, so no second notification or request follows.
			if (SetProperty(ref isDirtyBackingField, value) && value)
			{
				var message = GetMelmevoChannelFriendlyNameByChannelName.Request(Name);
				IServiceHelper.Send(message);
				if (message.HasReceivedResponse)
				{
					isDirtyBackingField = false;
				}
			}
		}
	}

	public MelmevoChannel? Channel
	{
		get => channelBackingField;
		set
		{
			bool set = SetProperty(ref channelBackingField, value);
			if (set)
			{
				IsDirty = true;
			}
		}
	}
}
