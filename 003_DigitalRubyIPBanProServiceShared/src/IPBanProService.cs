using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;

using System;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProServiceShared
{
    /// <summary>
    /// Service variant that sends heartbeats as queued "push_heartbeat" messages through its own
    /// delegate and keeps one machine id across runs.
    /// </summary>
    public class IPBanProService : IPBanService
    {
        public IPBanProService()
        {
            // Any failure here is logged, and the service still constructs, possibly without a
            // machine id or authorization.
            try
            {
                IPBanDelegate = new IPBanProServiceDelegate();

                // if we have a machine guid file, read from it
                if (System.IO.File.Exists(IPBanProServiceUtility.MachineGuidFileName))
                {
                    // The file content is used as is, with no trimming or format check.
                    MachineGuid = System.IO.File.ReadAllText(IPBanProServiceUtility.MachineGuidFileName);
                }
                else
                {
                    // create a new guid and save it
                    MachineGuid = Guid.NewGuid().ToString("N");
                    // retry the write up to 10 times, 200 milliseconds apart
                    IPBanProServiceUtility.MachineGuidFileName.FileWriteAllTextWithRetry(MachineGuid, 200, 10);
                }

                // if creds file exists, read admin auth str from it
                string credsFile = System.IO.Path.Combine(AppContext.BaseDirectory, "creds.txt");
                if (System.IO.File.Exists(credsFile))
                {
                    string[] creds = System.IO.File.ReadAllLines(credsFile);
                    // Needs at least two lines: user on the first, password on the second; extra
                    // lines are ignored and a shorter file leaves Authorization unset.
                    if (creds.Length > 1)
                    {
                        Authorization = IPBanProBaseAPI.CreateBasicAuthorization(creds[0], creds[1]).ToSecureString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        protected override Task<bool> GetUrl(UrlType urlType)
        {
            // only get the start url once per process session
            if (urlType == UrlType.Start && GotStartUrl)
            {
                return Task.FromResult(false);
            }

            // When the delegate is not this type, nothing is queued but true is still returned.
            IPBanProServiceDelegate serviceDelegate = IPBanDelegate as IPBanProServiceDelegate;
            if (serviceDelegate != null)
            {
                if (urlType == UrlType.Start)
                {
                    GotStartUrl = true;
                }
                else if (urlType != UrlType.Check && urlType != UrlType.Update)
                {
                    // Url types other than Start, Check and Update report success without sending
                    // a heartbeat.
                    return Task.FromResult(true);
                }

                serviceDelegate.QueueMessage(new Message { Name = "push_heartbeat", Data = new
                {
                    // create a payload with the necessary information to respond with the correct url for any type of heartbeat
                    LocalIPAddressString = LocalIPAddressString,
                    RemoteIPAddressString = RemoteIPAddressString,
                    FQDN = FQDN,
                    MachineGuid = MachineGuid,
                    Version = Version,
                    OSName = OSName,
                    OSVersion = OSVersion,
                    UrlType = urlType.ToString()
                }});
            }

            return Task.FromResult(true);
        }
    }
}
