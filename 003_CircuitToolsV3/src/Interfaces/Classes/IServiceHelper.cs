/*
 * Static shortcuts into the toolkit's default IoC container and weak-reference messenger.
 * GetService throws when the requested type is not registered, because it uses GetRequiredService.
 * Send passes a message to every registered recipient and hands the same message back.
 */
using CircuitToolsV3.Interfaces.Services;

using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

using Microsoft.Extensions.DependencyInjection;

namespace CircuitToolsV3.Interfaces.Classes;

public interface IServiceHelper
{
    public static T GetService<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    public static object GetService(Type type) => Ioc.Default.GetRequiredService(type);

    public static T? Send<T>(T message) where T : class => WeakReferenceMessenger.Default.Send(message);
}
