/*
 * Describes one application release for WCF transfer: its display name, download URL, version,
 * whether it is optional, release date and hash. Each property maps straight to its backing field
 * with no checks. Through IExtensibleDataObject, the DataContractSerializer keeps in ExtensionData
 * any members it reads that this class does not declare, and writes them back when serializing. An
 * older copy of the contract can therefore pass newer data on without losing fields.
 */
namespace WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Name = nameof(WCFAppRelease))]
    public class WCFAppRelease : IExtensibleDataObject
    {
        private string _displayName;
        private string _downloadURL;
        /// <summary>
        /// The Search qualifier keeps this from binding to System.Version, which the using System
        /// directive would otherwise bring in.
        /// </summary>
        private Search.Version _version;
        private bool _isOptional;
        /// <summary>
        /// When this is unset it stays at DateTime.MinValue, the default for a struct field.
        /// </summary>
        private DateTime _releaseDate;
        private string _hash;
        private ExtensionDataObject _unknownData;

        [DataMember(Name = nameof(DisplayName))]
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        [DataMember(Name = nameof(DownloadURL))]
        public string DownloadURL
        {
            get
            {
                return _downloadURL;
            }
            set
            {
                _downloadURL = value;
            }
        }

        [DataMember(Name = nameof(Version))]
        public Search.Version Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        [DataMember(Name = nameof(IsOptional))]
        public bool IsOptional
        {
            get
            {
                return _isOptional;
            }
            set
            {
                _isOptional = value;
            }
        }

        [DataMember(Name = nameof(ReleaseDate))]
        public DateTime ReleaseDate
        {
            get
            {
                return _releaseDate;
            }
            set
            {
                _releaseDate = value;
            }
        }

        [DataMember(Name = nameof(Hash))]
        public string Hash
        {
            get
            {
                return _hash;
            }
            set
            {
                _hash = value;
            }
        }

        /// <summary>
        /// This has no DataMember attribute; the serializer reaches it through the
        /// IExtensibleDataObject interface, storing fields it does not recognise here.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return _unknownData;
            }
            set
            {
                _unknownData = value;
            }
        }
    }
}
