using System.Runtime.Serialization;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Submit banned IP address result
    /// </summary>
    [DataContract]
    public class SubmitBannedIPAddressResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="trustLevel">Trust level</param>
        /// <param name="returnValue">Return value</param>
        /// <param name="error">Error</param>
        /// <param name="request">Original request</param>
        public SubmitBannedIPAddressResult(int trustLevel, int returnValue, string error, SubmitBannedIPAddressRequest request)
        {
			// The setters are private, so this constructor is the only shown code that assigns
			// these values.
			TrustLevel = trustLevel;
			ReturnValue = returnValue;
            Error = error;
            // The request reference is stored as passed in, so later changes to that request
            // object show in this result.
            Request = request;
        }

        /// <summary>
        /// Trust level
        /// </summary>
        [DataMember(Order = 1)]
        public int TrustLevel { get; private set; }

        /// <summary>
        /// Return value
        /// </summary>
        [DataMember(Order = 2)]
        public int ReturnValue { get; private set; }

        /// <summary>
        /// Error
        /// </summary>
        [DataMember(Order = 3)]
        public string Error { get; private set; }

        /// <summary>
        /// Original request
        /// </summary>
        [DataMember(Order = 4)]
        public SubmitBannedIPAddressRequest Request { get; private set; }
    }
}
