using System.Collections.Generic;
using System.Linq;

using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Xunit;

namespace Security.Tests
{
    public class CountryPickerTests
    {
        /// <summary>
        /// After Update, a typed prefix finds names (also without "republic of the"), and codes map to names in
        /// the asked language (an accent need not be typed), falling back to another language, skipping blank codes.
        /// </summary>
        [Fact]
        public void PrefixSearchAndCodesToNames()
        {
            ICountryPicker picker = new CountryPickerService();
            picker.Update(new IPAddressCountryNamesModel
            {
                Names = new Dictionary<int, List<string>>
                {
                    [1] = new List<string> { "CTY_DE", "en=Germany", "de=Deutschland" },
                    [2] = new List<string> { "CTY_CD", "en=Democratic Republic of the Congo" },
                    [3] = new List<string> { "CTY_CG", "en=Republic of the Congo" },
                    [4] = new List<string> { "CTY_CI", "en=C\u00f4te d'Ivoire" }
                }
            });

            Assert.Equal(new[] { "Germany" }, picker.GetCountryNamesList("en", "GER").Names.Select(n => n.Name));
            Assert.Equal(new[] { "CD", "CG" }, picker.GetCountryNamesList("en-US", "congo").Names.Select(n => n.CountryCode));
            Assert.Equal(new[] { "CI" }, picker.GetCountryNamesList("en", "cote d").Names.Select(n => n.CountryCode));
            Assert.Equal(new[] { "Deutschland", "Republic of the Congo" }, picker.GetCountryNames("de", new[] { "de", "", "CG" }).CountryNames);
        }
    }
}
