using System;
using System.Runtime.Serialization;
using WELDETEC.Soft32Updater.Shared.Util;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

namespace WELDETEC.Soft32Updater.Shared.Util.OS_API
{
    /// <summary>
    /// Who is asking: sent to the update service with every call.
    /// </summary>
    [DataContract(Name = "UserInformation")]
    public class UserInformation
    {
        [DataMember]
        public Version FileVersion { get; set; }

        [DataMember]
        public DateTime LastScan { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public bool IncludeBetaUpdates { get; set; }

        [DataMember]
        public string LUSK { get; set; }

        [DataMember]
        public string OperatingSystem { get; set; }

        [DataMember]
        public bool Is64BitOperatingSystem { get; set; }

        public void Load(Version fileVersion, DateTime lastScan, string clientId, bool includeBetaUpdates, string lusk)
        {
            FileVersion = fileVersion;
            LastScan = lastScan;
            ClientId = clientId;
            IncludeBetaUpdates = includeBetaUpdates;
            LUSK = lusk;
            OperatingSystem = Environment.OSVersion.ToString();
            Is64BitOperatingSystem = OsTargetPlatform.Is64BitOperatingSystem();
        }

        /// <summary>
        /// The MD5 of this machine's hardware description, so the same machine always gets the
        /// same identifier.
        /// </summary>
        public static string CreateUserIdentifier()
        {
            return Utils.GetMD5HashFromString(HardwareInformation.GetHardwareDescription());
        }
    }
}
