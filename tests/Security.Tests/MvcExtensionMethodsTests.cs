using System.Collections.Generic;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

using Xunit;

namespace Security.Tests
{
    public class MvcExtensionMethodsTests
    {
        /// <summary>
        /// A checked box posts "true" and its hidden "false", an unchecked one only "false": the checked flag is
        /// added to the flags already set, as the settings page posts them.
        /// </summary>
        [Fact]
        public void SetEnumFlagsPropertyValueCombinesCheckedBoxes()
        {
            var model = new SettingsUpdateModel { Settings = new Settings { NotificationFlags = IPAddressEventFlags.FailedLogin } };
            var form = new FormCollection(new Dictionary<string, StringValues>
            {
                ["Settings.NotificationFlags.Blocked"] = new StringValues(new[] { "true", "false" }),
                ["Settings.NotificationFlags.Unblocked"] = "false"
            });

            Assert.True(model.SetEnumFlagsPropertyValue(m => m.Settings.NotificationFlags, form));
            Assert.Equal(IPAddressEventFlags.FailedLogin | IPAddressEventFlags.Blocked, model.Settings.NotificationFlags);
        }
    }
}
