/*
 * Restores an object's settings by comparing it with a new instance of the same runtime type. One
 * visited set is carried through a recursive walk, so each object is reset at most once even when
 * services refer to each other. For every eligible property the walk takes one of three paths:
 * recurse into a shared container service, refill a mutable list in place, or assign the default
 * instance's value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using CircuitToolsV3.Implementations.Attributes;
using CircuitToolsV3.Interfaces.Services;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Resets the public writable properties of an object to the values of a freshly created instance of its type.
/// Mutable list properties are cleared and refilled in place with the reference instance's items.
/// Interface-backed properties whose value is the instance shared by the DI container are reset recursively.
/// Properties marked with <see cref="ExcludeFromResetAttribute"/> are left unchanged.
/// </summary>
/// <param name="serviceProvider">
/// The service provider used to resolve interface-backed properties registered in the DI container.
/// </param>
public class ObjectResetService(IServiceProvider serviceProvider) : IObjectResetService
{
    /// <inheritdoc />
    public void ResetToDefaults<T>(T target) where T : class
    {
        // The reset always works on the runtime type of the object, not on T.
        ResetToDefaults((object)target);
    }

    /// <inheritdoc />
    public void ResetToDefaults(object target)
    {
        ArgumentNullException.ThrowIfNull(target);

        ResetVisited(target, []);
    }

    private void ResetVisited(object target, HashSet<object> visited)
    {
        // Add returns false for an object already walked in this call, which stops cycles such as
        // two services holding each other.
        if (!visited.Add(target))
        {
            return;
        }

        var targetType = target.GetType();
        // Built with the parameterless constructor. It is null when the type has none or its
        // constructor throws, and then the fallback below is used for each property.
        object? defaultInstance = TryCreateInstance(targetType);

        foreach (var property in targetType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.GetCustomAttribute<ExcludeFromResetAttribute>() is not null)
            {
                continue;
            }

            // Get-only properties and those with a non-public setter are skipped, so a list behind
            // a private setter is never refilled.
            if (property is not { CanWrite: true, SetMethod.IsPublic: true })
            {
                continue;
            }

            // Indexers are skipped because GetValue without index arguments cannot read them.
            if (property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            try
            {
                object? currentValue = property.GetValue(target);

                if (property.PropertyType.IsInterface && currentValue is not null)
                {
                    object? serviceInstance = TryResolveExactInterfaceInstance(property.PropertyType);
                    // The property is reset in place only when it holds the very instance the
                    // container hands out. Any other object falls through and is treated as a
                    // plain value.
                    if (serviceInstance is not null && ReferenceEquals(serviceInstance, currentValue))
                    {
                        ResetVisited(serviceInstance, visited);
                        continue;
                    }
                }

                // The list stays the same object, so every holder of the reference sees the reset
                // contents. For example, a current list [a, b, c] whose default holds [x] ends up
                // holding only x. Without a default instance, the list is just emptied.
                if (IsPreservableReferenceValue(property.PropertyType, currentValue))
                {
                    object? defaultReferenceValue = defaultInstance is null ? null : property.GetValue(defaultInstance);
                    SyncPreservableReferenceValue(currentValue, defaultReferenceValue);
                    continue;
                }

                if (defaultInstance is not null)
                {
                    object? defaultValue = property.GetValue(defaultInstance);
                    property.SetValue(target, defaultValue);
                }
                else
                {
                    // Value types get their zero value, such as 0 or false, and reference types
                    // get null.
                    object? fallback = TryCreateDefaultForType(property.PropertyType);
                    property.SetValue(target, fallback);
                }
            }
            catch (TargetInvocationException)
            {
                // Skip properties that throw on get/set.
            }
            catch (ArgumentException)
            {
                // Skip properties that cannot be read or assigned this way.
            }
        }
    }

    private static object? TryCreateDefaultForType(Type type)
    {
        if (type.IsValueType)
        {
            return Activator.CreateInstance(type);
        }

        return null;
    }

    private object? TryResolveExactInterfaceInstance(Type interfaceType)
    {
        try
        {
            object? result = serviceProvider.GetService(interfaceType);
            if (result is null)
            {
                return null;
            }

            // Only treat this as a match if resolution is stable and the value still matches the
            // exact interface-backed property instance.
            object? secondResolution = serviceProvider.GetService(interfaceType);
            // A second resolution returning the same object shows the registration shares one
            // instance. A transient registration returns two different objects and gives null
            // here.
            return ReferenceEquals(result, secondResolution) ? result : null;
        }
        catch
        {
            // Service container may not have the type registered, or resolution may fail.
            // Since we don't know yet whether this property is a root-owned direct reference,
            // reset using plain property semantics rather than incorrectly treating it as a
            // shared service graph property.
            return null;
        }
    }

    private object? TryCreateInstance(Type type)
    {
        try
        {
            return Activator.CreateInstance(type);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Arrays, read-only lists and fixed-size lists fail this test and are assigned like any other
    /// value.
    /// </summary>
    private static bool IsPreservableReferenceValue(Type propertyType, object? currentValue)
    {
        if (currentValue is null || propertyType.IsArray)
        {
            return false;
        }

        return currentValue is IList { IsReadOnly: false, IsFixedSize: false };
    }

    private static void SyncPreservableReferenceValue(object? currentCollection, object? defaultCollection)
    {
        if (currentCollection is not IList currentList)
        {
            return;
        }

        currentList.Clear();

        if (defaultCollection is IList defaultList)
        {
            // Items are added by reference, so the target list shares its elements with the
            // throwaway default instance.
            foreach (object? item in defaultList)
            {
                currentList.Add(item);
            }
        }
    }
}
