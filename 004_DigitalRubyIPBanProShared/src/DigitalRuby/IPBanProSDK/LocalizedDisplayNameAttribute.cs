using System;
using System.ComponentModel;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Display name taken from IPBanResources. On a SettingsUpdateModel property it also marks an
    /// appSettings key to add to the config when absent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="resourceKey">Name of the resource in IPBanResources</param>
        public LocalizedDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        /// <summary>
        /// Name of the resource in IPBanResources
        /// </summary>
        public string ResourceKey { get; }

        /// <summary>
        /// The resource text in the current UI culture, or the resource key if there is none
        /// </summary>
        public override string DisplayName => IPBanResources.ResourceManager.GetString(ResourceKey, IPBanResources.Culture) ?? ResourceKey;
    }
}
