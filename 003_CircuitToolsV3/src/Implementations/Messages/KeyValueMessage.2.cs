/*
 * Broadcasts one string key and one string value as a KeyValuePair, read through Value.Key and
 * Value.Value; the private constructor leaves Create as the only way in.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class KeyValueMessage : ValueChangedMessage<KeyValuePair<string, string>>
{
    private KeyValueMessage(KeyValuePair<string, string> keyValuePair) 
       : base(keyValuePair)
    {
    }

    public static KeyValueMessage Create(KeyValuePair<string, string> keyValuePair)
    {
        return new KeyValueMessage(keyValuePair);
    }
}
