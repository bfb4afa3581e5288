using System.Diagnostics;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Process helpers
    /// </summary>
    public static class ProcessUtility
    {
        /// <summary>
        /// Start a process that keeps running when this process exits, without waiting for it
        /// </summary>
        /// <param name="fileName">Program</param>
        /// <param name="arguments">Arguments, as on a command line</param>
        public static void CreateDetachedProcess(string fileName, string arguments)
        {
            ProcessStartInfo info;
            if (OSUtility.Instance.IsWindows)
            {
                info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = true };
            }
            else
            {
                // a new session under nohup, so stopping this service does not stop the child; the shell reads the
                // arguments as the command line they are
                info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
                info.ArgumentList.Add("-c");
                info.ArgumentList.Add("setsid nohup \"$0\" " + arguments + " > /dev/null 2>&1 &");
                info.ArgumentList.Add(fileName);
            }
            using (Process.Start(info))
            {
            }
        }
    }
}
