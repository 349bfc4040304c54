using CircuitToolsV3.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CircuitToolsV3.Implementations.Services
{
    /// <summary>
    /// Default implementation of IObjectResetService using reflection to find and reset
    /// all public writable properties not marked with ExcludeFromResetAttribute.
    /// </summary>
    public class ObjectResetService : IObjectResetService
    {
        private readonly IServiceProvider _serviceProvider;

        public ObjectResetService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Resets all properties not marked with ExcludeFromResetAttribute on the given object to their default values.
        /// </summary>
        /// <typeparam name="T">The type of the object to reset.</typeparam>
        /// <param name="target">The object whose properties should be reset to their default values.</param>
        /// <exception cref="ArgumentNullException">Thrown when target is null.</exception>
        public void ResetToDefaults<T>(T target) where T : class
        {
            ResetToDefaults((object)target);
        }

        /// <summary>
        /// Resets all properties not marked with ExcludeFromResetAttribute on the given object to their default values (non-generic version).
        /// </summary>
        /// <param name="target">The object whose properties should be reset to their default values.</param>
        /// <exception cref="ArgumentNullException">Thrown when target is null.</exception>
        public void ResetToDefaults(object target)
        {
            ArgumentNullException.ThrowIfNull(target, nameof(target));

            ResetToDefaultsInternal<CircuitToolsV3.Implementations.Attributes.ExcludeFromResetAttribute>(target, new HashSet<object>());
        }

        /// <summary>
        /// Internal method that performs the recursive reset operation.
        /// </summary>
        /// <param name="target">The object whose properties should be reset</param>
        /// <param name="visited">Set of visited objects to prevent infinite recursion</param>
        private void ResetToDefaultsInternal<T>(object target, HashSet<object> visited) where T : System.Attribute
        {
            // Prevent infinite recursion from circular references
            if (!visited.Add(target))
            {
                return;
            }

            var targetType = target.GetType();

            // Create a fresh instance of the same type to get default values
            var defaultInstance = CreateFreshInstance(targetType);

            // Get all public instance properties
            var properties = targetType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var property in properties)
            {
                try
                {
                    // Check if this property should be excluded from reset
                    var excluded = property.GetCustomAttribute<T>();
                    if (excluded is not null)
                    {
                        continue;
                    }

                    if (!property.CanWrite)
                    {
                        continue;
                    }

                    // Check setter accessibility if available
                    var setter = property.SetMethod;
                    if (setter is not null && !setter.IsPublic)
                    {
                        continue;
                    }

                    // Skip indexed properties
                    if (property.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    // First, check the current value before assigning
                    var currentValue = property.GetValue(target);
                    
                    // Handle interface types: when we only have the interface type, we need to check
                    // if the service provider can provide the actual concrete type
                    if (property.PropertyType.IsInterface && currentValue is not null)
                    {
                        var serviceInstance = GetActualServiceInstance(property.PropertyType);
                        if (serviceInstance is not null && serviceInstance == currentValue)
                        {
                            // The current value is the registered service instance
                            // Reset it to defaults first, then continue (don't reassign)
                            ResetToDefaultsInternal<T>(serviceInstance, visited);
                            continue;
                        }
                    }

                    // Check if this property is a modifiable collection that should be refilled
                    if (ShouldReplaceProperty(property.PropertyType, currentValue))
                    {
                        // For collections, get the default value from the fresh instance
                        // and refill the current collection with its items
                        var defaultValue = defaultInstance is not null
                            ? property.GetValue(defaultInstance)
                            : null;
                        
                        ResetCollection(currentValue, defaultValue);
                    }
                    else
                    {
                        // For all other cases (primitives, enums, strings, types without default ctor, etc.),
                        // just set the property to the default value from the fresh instance
                        if (defaultInstance is not null)
                        {
                            var defaultValue = property.GetValue(defaultInstance);
                            property.SetValue(target, defaultValue);
                        }
                        else
                        {
                            // If we can't create a fresh instance, try to set a sensible default
                            var sensibleDefault = GetSensibleDefault(property.PropertyType);
                            property.SetValue(target, sensibleDefault);
                        }
                    }
                }
                catch (TargetInvocationException)
                {
                }
                catch (ArgumentException)
                {
                }
            }
        }

        /// <summary>
        /// Gets a sensible default value for a property type when the fresh instance approach fails.
        /// </summary>
        private static object GetSensibleDefault(Type propertyType)
        {
            // For value types, return the default value
            if (propertyType.IsValueType)
            {
                return Activator.CreateInstance(propertyType)!;
            }

            // For reference types, return null (which is the default)
            return null;
        }

        /// <summary>
        /// Gets the service instance for an interface type using the service provider,
        /// provided that the service provider returns the same instance on repeated requests.
        /// </summary>
        /// <param name="interfaceType">The interface type to look up</param>
        /// <returns>The service instance if found, otherwise null</returns>
        private object? GetActualServiceInstance(Type interfaceType)
        {
            try
            {
                // Try to get the service by the interface type
                var serviceByInterface = _serviceProvider.GetService(interfaceType);
                
                if (serviceByInterface is not null)
                {
                    // Only use the service if a second request yields the same instance
                    var serviceTypeByGetService = _serviceProvider.GetService(interfaceType);
                    if (serviceByInterface == serviceTypeByGetService)
                    {
                        return serviceByInterface;
                    }
                }
                
                return null;
            }
            catch
            {
                // If we can't get the service for any reason, return null
                return null;
            }
        }

        /// <summary>
        /// Attempts to create a fresh instance of the specified type using its public parameterless constructor.
        /// </summary>
        private object CreateFreshInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type);
            }
            catch
            {
                // If we can't create a fresh instance (no parameterless constructor),
                // return null and let the caller handle it
                return null;
            }
        }

        /// <summary>
        /// Determines if a property holds a modifiable collection that should be cleared and refilled.
        /// </summary>
        private static bool ShouldReplaceProperty(Type propertyType, object val)
        {
            // Nothing to refill when there is no current value
            if (val is null)
            {
                return false;
            }

            if (propertyType.IsArray)
            {
                // We don't handle arrays for nested reset, just reset them
                return false;
            }

            // Check for collections (IList) that should be cleared and refilled
            var collection = val as System.Collections.IList;
            return collection is not null && !collection.IsReadOnly && !collection.IsFixedSize;
        }

        /// <summary>
        /// Resets a collection by clearing it and refilling with default values.
        /// </summary>
        private static void ResetCollection(object currentCollection, object defaultCollection)
        {
            if (currentCollection is System.Collections.IList currentList)
            {
                currentList.Clear();

                // If we have default items, refill with them
                if (defaultCollection is System.Collections.IList defaultList)
                {
                    foreach (var item in defaultList)
                    {
                        currentList.Add(item);
                    }
                }
            }
        }
    }
}
