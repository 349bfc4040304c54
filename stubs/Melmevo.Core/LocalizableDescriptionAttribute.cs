// A replacement written for this project: the outside core library cannot be had.
namespace Melmevo.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Resources;

    /// <summary>
    /// A description looked up in a resource class (a generated resources class, or any class with a
    /// static string property or a static ResourceManager) under a key, in the current UI culture.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class LocalizableDescriptionAttribute : Attribute
    {
        private readonly ConcurrentDictionary<string, string> cache = new ConcurrentDictionary<string, string>();

        public LocalizableDescriptionAttribute(string resourceKey, Type resourceType)
        {
            this.ResourceKey = resourceKey;
            this.ResourceType = resourceType;
        }

        public string ResourceKey { get; }

        public Type ResourceType { get; }

        /// <summary>The text for the key in the current UI culture; the key itself when the resource has none.</summary>
        public string Description => this.cache.GetOrAdd(CultureInfo.CurrentUICulture.Name, _ => this.Look());

        /// <summary>Forgets the texts already looked up (e.g. after the UI language changed).</summary>
        public void ClearCache() => this.cache.Clear();

        private string Look()
        {
            if (this.ResourceType == null || string.IsNullOrEmpty(this.ResourceKey))
            {
                return this.ResourceKey;
            }

            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            if (this.ResourceType.GetProperty("ResourceManager", flags)?.GetValue(null) is ResourceManager manager)
            {
                var text = manager.GetString(this.ResourceKey, CultureInfo.CurrentUICulture);
                if (text != null)
                {
                    return text;
                }
            }

            return this.ResourceType.GetProperty(this.ResourceKey, flags)?.GetValue(null) as string ?? this.ResourceKey;
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The member's <see cref="LocalizableDescriptionAttribute"/> text (taken from any member
        /// name of the same value that carries one), or its name when there is none (also for
        /// combined or undeclared values). With <paramref name="useCache"/> false the text is looked
        /// up afresh.
        /// </summary>
        public static string LocalisedString(this Enum value, bool useCache = true)
        {
            var attribute = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => Equals(f.GetValue(null), value))
                .Select(f => f.GetCustomAttribute<LocalizableDescriptionAttribute>(false))
                .FirstOrDefault(a => a != null);
            if (attribute == null)
            {
                return value.ToString();
            }

            if (!useCache)
            {
                attribute.ClearCache();
            }

            var description = attribute.Description;
            return string.IsNullOrEmpty(description) ? value.ToString() : description;
        }
    }
}
