/*
 * Carries one product match result across a WCF data contract: manufacturer and name, the stable
 * and beta versions with their IDs, the product ID, an update flag, which version type applies,
 * and an inactivity flag. Each serialized member takes its wire name from a public string
 * constant. The same constants key a string indexer that reads and writes those members as text,
 * so callers can move fields by name. GetValidVersion chooses the stable or beta version from
 * DBVersionType, and IsValid checks the identifying fields. Members this contract does not know
 * are kept in ExtensionData so they survive a round trip.
 */
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util;
using System;
using System.Runtime.Serialization;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

namespace WELDETEC.Soft32Updater.Shared.WCFData.MatchData
{
    [Serializable]
    [DataContract(Name = "WCFMatchResult")]
    public class WCFMatchResult : IExtensibleDataObject
    {
        /// <summary>
        /// Members without an explicit Order are written first, alphabetically by wire name. Those
        /// with Order 2, then 3, then 4 follow, sorted alphabetically within each group.
        /// </summary>
        [DataMember(Name = DBProductManufacturerStr)]
        public string DBProductManufacturer
        {
            get { return _dbProductManufacturer; }
            set { _dbProductManufacturer = value; }
        }

        [DataMember(Name = DBProductNameStr)]
        public string DBProductName
        {
            get { return _dbProductName; }
            set { _dbProductName = value; }
        }

        [DataMember(Name = DBProductVersionStr)]
        public Version DBProductVersion
        {
            get { return _dbProductVersion; }
            set { _dbProductVersion = value; }
        }

        /// <summary>
        /// Set to null when the indexer receives text that does not parse as a long.
        /// </summary>
        [DataMember(Name = DBProductVersionIdStr, Order = 3)]
        public long? DBProductVersionId
        {
            get { return _dbProductVersionId; }
            set { _dbProductVersionId = value; }
        }

        /// <summary>
        /// IsValid requires this to be greater than zero. The indexer stores 0 when its text fails
        /// to parse.
        /// </summary>
        [DataMember(Name = DBProductIdStr)]
        public long DBProductId
        {
            get { return _dbProductId; }
            set { _dbProductId = value; }
        }

        /// <summary>
        /// GetValidVersion returns this only when DBVersionType is DbBetaVersion.
        /// </summary>
        [DataMember(Name = DBBetaProductVersionStr, Order = 2)]
        public Version DBBetaProductVersion
        {
            get { return _dbBetaProductVersion; }
            set { _dbBetaProductVersion = value; }
        }

        [DataMember(Name = DBBetaProductVersionIdStr, Order = 3)]
        public long? DBBetaProductVersionId
        {
            get { return _dbBetaProductVersionId; }
            set { _dbBetaProductVersionId = value; }
        }

        /// <summary>
        /// Has no case in the string indexer, so it can only be set through this property.
        /// </summary>
        [DataMember(Name = NeedsUpdateStr, Order = 2)]
        public bool NeedsUpdate
        {
            get { return _needsUpdate; }
            set { _needsUpdate = value; }
        }

        /// <summary>
        /// The field initializer gives DbVersion only to objects built with the constructor. The
        /// data contract serializer does not run initializers, so if this member is missing from
        /// incoming data it keeps the enum's zero value.
        /// </summary>
        [DataMember(Name = DBVersionTypeStr, Order = 3)]
        public VersionType DBVersionType
        {
            get { return _dbVersionType; }
            set { _dbVersionType = value; }
        }

        [DataMember(Name = SetInactiveDueToDetectionAffinityStr, Order = 4)]
        public bool SetInactiveDueToDetectionAffinity
        {
            get { return _setInactiveDueToDetectionAffinity; }
            set { _setInactiveDueToDetectionAffinity = value; }
        }

        /// <summary>
        /// Carries no DataMember attribute, so the data contract serializer does not write it, and
        /// the indexer cannot reach it.
        /// </summary>
        public bool IsUnknownStatusOnUpdater { get; set; }

        public const string DBProductManufacturerStr = "DBProductManufacturer";
        public const string DBProductNameStr = "DBProductName";
        public const string DBProductVersionStr = "DBProductVersion";
        public const string DBProductVersionIdStr = "DBProductVersionId";
        public const string DBProductIdStr = "DBProductId";
        public const string DBBetaProductVersionStr = "DBBetaProductVersion";
        public const string DBBetaProductVersionIdStr = "DBBetaProductVersionId";
        public const string NeedsUpdateStr = "NeedsUpdate";
        /// <summary>
        /// The wire name "DbVersionType" differs in case from the property name, so indexer callers
        /// must pass this constant, not the property name.
        /// </summary>
        public const string DBVersionTypeStr = "DbVersionType";
        public const string SetInactiveDueToDetectionAffinityStr = "SetInactiveDueToDetectionAffinity";

        private string _dbProductManufacturer;
        private string _dbProductName;
        private Version _dbProductVersion;
        private long? _dbProductVersionId;
        private Version _dbBetaProductVersion;
        private long? _dbBetaProductVersionId;

        private long _dbProductId;
        private bool _needsUpdate;

        private VersionType _dbVersionType = VersionType.DbVersion;
        private bool _setInactiveDueToDetectionAffinity;
        private ExtensionDataObject _unknownData;

        public WCFMatchResult()
        { }

        /// <summary>
        /// The getter returns an empty string for an unknown name or a null version or ID. It can
        /// still return null for the manufacturer or name.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case DBProductIdStr:
                        return DBProductId.ToString();
                    case DBProductManufacturerStr:
                        return DBProductManufacturer;
                    case DBProductNameStr:
                        return DBProductName;
                    case DBProductVersionStr:
                        return DBProductVersion != null ? DBProductVersion.ToString() : string.Empty;
                    case DBBetaProductVersionStr:
                        return DBBetaProductVersion != null ? DBBetaProductVersion.ToString() : string.Empty;
                    case DBProductVersionIdStr:
                        return DBProductVersionId != null ? DBProductVersionId.Value.ToString() : string.Empty;
                    case DBBetaProductVersionIdStr:
                        return DBBetaProductVersionId != null ? DBBetaProductVersionId.Value.ToString() : string.Empty;
                    case DBVersionTypeStr:
                        return DBVersionType.ToString();
                    case SetInactiveDueToDetectionAffinityStr:
                        return SetInactiveDueToDetectionAffinity.ToString();
                    default:
                        return string.Empty;
                }
                
            }
            set
            {
                // Unknown names are ignored. A parse failure never throws: each case falls back to
                // 0, null, DbVersion or false.
                switch(propertyName)
                {
                    case DBProductIdStr:
                        long productId;
                        // The result of TryParse is ignored; on failure it writes 0. For example,
                        // "abc" stores 0, which IsValid then rejects.
                        long.TryParse(value, out productId);
                        DBProductId = productId;
                        break;
                    case DBProductManufacturerStr:
                        DBProductManufacturer = value;
                        break;
                    case DBProductNameStr:
                        DBProductName = value;
                        break;
                    case DBProductVersionStr:
                        Version ver = null;
                        // The return value is ignored, so the stored version is whatever TryParse
                        // writes to its out argument.
                        Version.TryParse(value, out ver);
                        DBProductVersion = ver;
                        break;
                    case DBBetaProductVersionStr:
                        // Beta text goes through Utils.ConvertVersion rather than
                        // Version.TryParse, so the stable and beta versions may be parsed
                        // differently.
                        DBBetaProductVersion = Utils.ConvertVersion(value);
                        break;
                    case DBProductVersionIdStr:
                        long productVersionId;
                        // For example, "42" stores 42 and "" stores null, so the empty string the
                        // getter gives for a null ID maps back to null.
                        if (long.TryParse(value, out productVersionId))
                        {
                            DBProductVersionId = productVersionId;
                        }
                        else
                        {
                            DBProductVersionId = null;
                        }
                        break;
                    case DBBetaProductVersionIdStr:
                        long betaVersionId;
                        if (long.TryParse(value, out betaVersionId))
                        {
                            DBBetaProductVersionId = betaVersionId;
                        }
                        else
                        {
                            DBBetaProductVersionId = null;
                        }
                        break;
                    case DBVersionTypeStr:
                        // Enum.Parse throws on null, empty or unmatched text, and the catch maps
                        // all of these to DbVersion. A numeric string such as "7" parses even when
                        // no member has that value.
                        try
                        {
                            DBVersionType = (VersionType)Enum.Parse(typeof(VersionType), value);
                        }
                        catch
                        {
                            DBVersionType = VersionType.DbVersion;
                        }
                        break;
                    case SetInactiveDueToDetectionAffinityStr:
                        bool inactive;
                        // Accepts "true" or "false" in any letter case and gives false for
                        // anything else. The getter writes "True" or "False", so the value
                        // round-trips.
                        bool.TryParse(value, out inactive);
                        SetInactiveDueToDetectionAffinity = inactive;
                        break;
                }
            }
        }

        /// <summary>
        /// Any DBVersionType other than DbBetaVersion selects the stable version. Either version
        /// may be null.
        /// </summary>
        public Version GetValidVersion
        {
            get
            {
                if (DBVersionType == VersionType.DbBetaVersion)
                {
                    return this.DBBetaProductVersion;
                }
                else
                {
                    return this.DBProductVersion;
                }
            }
        }

        /// <summary>
        /// Checks only the stable version, not the beta one. A result that passes here can still
        /// get null from GetValidVersion when DBVersionType is DbBetaVersion and no beta version is
        /// set.
        /// </summary>
        public bool IsValid()
        {
            bool res = false;

            if( string.IsNullOrEmpty(this.DBProductManufacturer) ||
                string.IsNullOrEmpty(this.DBProductName) ||
                this.DBProductVersion == null ||
                this.DBProductId <= 0)
            {
                res = false;
            }
            else
            {
                res = true;
            }

            return res;
        }

        #region IExtensibleDataObject handling
        /// <summary>
        /// On read, the serializer stores members it does not recognize here, and on write it emits
        /// them again, so unknown data passes through unchanged.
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

        #endregion
    }
}
