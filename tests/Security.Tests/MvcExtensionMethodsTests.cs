using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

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
        /// added to the flags already set, as the settings page posts them; without the settings nothing is set.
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
            Assert.False(new SettingsUpdateModel().SetEnumFlagsPropertyValue(m => m.Settings.NotificationFlags, form));
        }

        /// <summary>
        /// A renderer given a base path finds its views there.
        /// </summary>
        [Fact]
        public async Task RazorViewRendererRendersFromBasePath()
        {
            string dir = Directory.CreateTempSubdirectory("views").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "Views"));
            File.WriteAllText(Path.Combine(dir, "Views", "Probe.cshtml"), "<p>@Model</p>");
            Assert.Equal("<p>rendered</p>", await new RazorViewRenderer(dir).RenderViewAsync("/Views/Probe.cshtml", "rendered"));
            Directory.Delete(dir, true);
        }
    }
}
