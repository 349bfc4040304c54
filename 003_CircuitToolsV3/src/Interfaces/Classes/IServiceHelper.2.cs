/*
 * Static shortcuts to the CommunityToolkit Ioc.Default container and
 * WeakReferenceMessenger.Default. Both GetService forms use GetRequiredService, which throws when
 * nothing is registered for the type.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace CircuitToolsV3.Interfaces.Classes;

public interface IServiceHelper
{
	public static T GetService<T>() where T : class => CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetRequiredService<T>();

	public static object GetService(Type type) => CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetRequiredService(type);

	/// <summary>
	/// Returns the message it was given, after delivering it to registered recipients.
	/// </summary>
	public static T Send<T>(T message) where T : class => CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(message);
}
