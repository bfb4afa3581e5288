using System.Runtime.Serialization;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Login model
    /// </summary>
    [DataContract]
    public class LoginModel : BaseModel
    {
        /// <summary>
        /// User name
        /// </summary>
        [LocalizedDisplayName("UserName"), DataMember(Order = 1)]
        public string UserName { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        [LocalizedDisplayName("Password"), DataMember(Order = 2)]
        public string Password { get; set; }

        /// <summary>
        /// Whether to remember the login with a cookie
        /// </summary>
        [LocalizedDisplayName("RememberMe"), DataMember(Order = 3)]
        public bool RememberMe { get; set; }

        /// <summary>
        /// Return URL
        /// </summary>
        [DataMember(Order = 4)]
        public string ReturnUrl { get; set; }
    }
}
