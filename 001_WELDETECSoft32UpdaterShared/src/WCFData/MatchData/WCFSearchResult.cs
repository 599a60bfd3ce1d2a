/*
 * Holds one installed product found by a search (manufacturer, name, four kinds of version, MD5,
 * priority, install location, bitness) plus an optional database match, and moves it between WCF
 * data-contract form and XML. A string indexer maps attribute names to typed properties, parsing
 * on set and formatting on get, and passes unknown names on to the match result. FromXElement
 * rebuilds objects by feeding every XML attribute through that indexer, while GetXElement writes
 * the same names back out. GetValidVersion picks one of the four versions by ValidVersionType with
 * fallbacks, and IsValid, ComputeNeedsUpdate and GetDistinctMatches all depend on that choice.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using WELDETEC.Soft32Updater.Shared.Search;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

#endregion

namespace WELDETEC.Soft32Updater.Shared.WCFData.MatchData
    {
    /// <summary>
    /// Implementing IExtensibleDataObject lets DataContractSerializer keep members this contract
    /// does not know in ExtensionData, so they survive a read-then-write round trip.
    /// </summary>
    [DataContract(Name = "WCFSearchResult")]
    [Serializable]
    public class WCFSearchResult : IExtensibleDataObject
        {
        #region Constants

        /// <summary>
        /// Element names for the XML form: one SearchResult per product, with an optional
        /// MatchResult child, all wrapped in a SearchResults group.
        /// </summary>
        private const string SearchResultElementName = "SearchResult";
        private const string SearchResultMatchElementName = "MatchResult";
        public const string SearchResultsGroupElementName = "SearchResults";

        /// <summary>
        /// These names serve three roles at once: indexer keys, DataMember names and XML attribute
        /// names, so renaming one changes both the WCF contract and the XML format.
        /// </summary>
        public const string ProductManufacturerStr = "ProductManufacturer";
        public const string ProductNameStr = "ProductName";
        public const string ProductVersionStr = "ProductVersion";
        public const string FileVersionStr = "FileVersion";
        public const string ProductVersionByComponentsStr = "ProductVersionByComponents";
        public const string FileVersionByComponentsStr = "FileVersionByComponents";
        public const string FileMD5Str = "FileMD5";
        public const string ProductPriorityStr = "ProductPriority";
        public const string ValidVersionTypeStr = "ValidVersionType";
        public const string InstallLocationStr = "InstallLocation";
        public const string IsX64Str = "IsX64";

        #endregion

        #region Fields

        private string _productManufacturer;
        private string _productName;
        private Version _productVersion;
        private Version _fileVersion;
        private Version _productVersionByComponents;
        private Version _fileVersionByComponents;
        /// <summary>
        /// Starts empty rather than null; GetCustomHashCode and GetXElement treat null and empty
        /// alike.
        /// </summary>
        private string _fileMD5 = String.Empty;
        private ItemPriority _productPriority;
        /// <summary>
        /// With this default GetValidVersion prefers the file version until a ValidVersionType
        /// value is parsed or assigned.
        /// </summary>
        private VersionType _validVersionType = VersionType.FileVersion;
        /// <summary>
        /// Null until assigned, or until the indexer receives a name it does not handle itself,
        /// which creates it.
        /// </summary>
        private WCFMatchResult _matchResult;
        private string _installLocation;
        private bool? _isX64;

        /// <summary>
        /// Backing store for ExtensionData; only the serializer is expected to fill it.
        /// </summary>
        private ExtensionDataObject _unknownData;

        #endregion

        #region Properties

        /// <summary>
        /// Each setter branch parses text into the typed property; the getter turns it back into
        /// text, with a null version or null IsX64 returned as an empty string.
        /// </summary>
        public string this[string propertyName]
            {
            set
                {
                switch ( propertyName )
                    {
                    case ProductManufacturerStr:
                        ProductManufacturer = value;
                        break;
                    case ProductNameStr:
                        ProductName = value;
                        break;
                    case ProductVersionStr:
                        Version productVersion;
                        // The bool returned by TryParse is ignored, so whatever the out variable
                        // holds after a failed parse is stored as the version.
                        Version.TryParse( value, out productVersion );
                        ProductVersion = productVersion;
                        break;
                    case FileVersionStr:
                        Version fileVersion;
                        Version.TryParse( value, out fileVersion );
                        FileVersion = fileVersion;
                        break;
                    case ProductVersionByComponentsStr:
                        Version productVersionByComponents = null;
                        Version.TryParse( value, out productVersionByComponents );
                        ProductVersionByComponents = productVersionByComponents;
                        break;
                    case FileVersionByComponentsStr:
                        Version fileVersionByComponents;
                        Version.TryParse( value, out fileVersionByComponents );
                        FileVersionByComponents = fileVersionByComponents;
                        break;
                    case FileMD5Str:
                        _fileMD5 = value;
                        break;
                    case ProductPriorityStr:
                        try
                            {
                            // Enum.Parse accepts a member name or its numeric text, so the integer
                            // written by the getter and by GetXElement, for example "2", reads
                            // back to the same member; an unknown value throws and falls back to
                            // NotDefined.
                            ProductPriority = (ItemPriority)Enum.Parse( typeof(ItemPriority), value );
                            }
                        catch
                            {
                            ProductPriority = ItemPriority.NotDefined;
                            }
                        break;
                    case ValidVersionTypeStr:
                        try
                            {
                            // On an unparseable value the exception is swallowed and
                            // ValidVersionType keeps its previous value, which on a fresh object
                            // is FileVersion.
                            ValidVersionType = (VersionType)Enum.Parse( typeof(VersionType), value );
                            }
                        catch
                            {
                            ;
                            }
                        break;
                    case InstallLocationStr:
                        InstallLocation = value;
                        break;
                    case IsX64Str:
                        // Empty text means unknown bitness; otherwise Boolean.TryParse matches
                        // "true" or "false" ignoring case and yields false for anything else, so
                        // "yes" becomes false, not null.
                        if ( String.IsNullOrEmpty( value ) )
                            {
                            IsX64 = null;
                            }
                        else
                            {
                            Boolean result;
                            Boolean.TryParse( value, out result );
                            IsX64 = result;
                            }
                        break;
                    // Any name not listed above belongs to the match result; this is how
                    // MatchResult attributes read from XML reach it, and a match result is created
                    // on the first such name.
                    default:
                        if ( _matchResult == null )
                            {
                            _matchResult = new WCFMatchResult();
                            }

                        _matchResult[propertyName] = value;
                        break;
                    }
                }
            // The getter mirrors the setter, but some formats differ: priority comes back as its
            // integer, ValidVersionType as its member name, IsX64 as "True" or "False".
            get
                {
                switch ( propertyName )
                    {
                    case FileVersionStr:
                        if ( FileVersion == null )
                            {
                            return String.Empty;
                            }

                        return FileVersion.ToString();
                    case FileVersionByComponentsStr:
                        if ( FileVersionByComponents == null )
                            {
                            return String.Empty;
                            }

                        return FileVersionByComponents.ToString();
                    case FileMD5Str:
                        return _fileMD5;
                    case ProductManufacturerStr:
                        return ProductManufacturer;
                    case ProductNameStr:
                        return ProductName;
                    case ProductPriorityStr:
                        // Returned as integer text; the setter accepts this because Enum.Parse
                        // also takes numbers.
                        return ((Int32)ProductPriority).ToString();
                    case ProductVersionStr:
                        if ( ProductVersion == null )
                            {
                            return String.Empty;
                            }

                        return ProductVersion.ToString();
                    case ProductVersionByComponentsStr:
                        if ( ProductVersionByComponents == null )
                            {
                            return String.Empty;
                            }

                        return ProductVersionByComponents.ToString();
                    case ValidVersionTypeStr:
                        return ValidVersionType.ToString();
                    case InstallLocationStr:
                        return InstallLocation;
                    case IsX64Str:
                        if ( IsX64.HasValue )
                            {
                            return IsX64.Value.ToString();
                            }

                        return String.Empty;
                    // Names this class does not handle are answered by the match result, or with
                    // an empty string when there is none.
                    default:
                        if ( _matchResult != null )
                            {
                            return _matchResult[propertyName];
                            }

                        return String.Empty;
                    }
                }
            }

        [DataMember( Name = ProductManufacturerStr )]
        public string ProductManufacturer
            {
            get
                {
                return _productManufacturer;
                }
            set
                {
                _productManufacturer = value;
                }
            }

        [DataMember( Name = ProductNameStr )]
        public string ProductName
            {
            get
                {
                return _productName;
                }
            set
                {
                _productName = value;
                }
            }

        [DataMember( Name = ProductVersionStr )]
        public Version ProductVersion
            {
            get
                {
                return _productVersion;
                }
            set
                {
                _productVersion = value;
                }
            }

        [DataMember( Name = FileVersionStr )]
        public Version FileVersion
            {
            get
                {
                return _fileVersion;
                }
            set
                {
                _fileVersion = value;
                }
            }

        /// <summary>
        /// DataContractSerializer writes members without Order first, then those with Order 2, 3
        /// and 4, so these members come after the original ones on the wire.
        /// </summary>
        [DataMember( Name = ProductVersionByComponentsStr, Order = 2 )]
        public Version ProductVersionByComponents
            {
            get
                {
                return _productVersionByComponents;
                }
            set
                {
                _productVersionByComponents = value;
                }
            }

        [DataMember( Name = FileVersionByComponentsStr, Order = 2 )]
        public Version FileVersionByComponents
            {
            get
                {
                return _fileVersionByComponents;
                }
            set
                {
                _fileVersionByComponents = value;
                }
            }

        [DataMember( Name = FileMD5Str, Order = 2 )]
        public string FileMD5
            {
            get
                {
                return _fileMD5;
                }
            set
                {
                _fileMD5 = value;
                }
            }

        [DataMember( Name = ProductPriorityStr )]
        public ItemPriority ProductPriority
            {
            get
                {
                return _productPriority;
                }
            set
                {
                _productPriority = value;
                }
            }

        [DataMember( Name = ValidVersionTypeStr )]
        public VersionType ValidVersionType
            {
            get
                {
                return _validVersionType;
                }
            set
                {
                _validVersionType = value;
                }
            }

        [DataMember( Name = InstallLocationStr, Order = 3 )]
        public string InstallLocation
            {
            get
                {
                return _installLocation;
                }
            set
                {
                _installLocation = value;
                }
            }

        [DataMember( Name = IsX64Str, Order = 4 )]
        public bool? IsX64
            {
            get
                {
                return _isX64;
                }
            set
                {
                _isX64 = value;
                }
            }

        /// <summary>
        /// Starts from the version named by ValidVersionType and falls back to the next non-empty
        /// one; for example, with ValidVersionType ProductVersion, empty product and
        /// product-by-components versions and a FileVersion of 3.1, the result is 3.1. Returns null
        /// when all four are empty.
        /// </summary>
        public Version GetValidVersion
            {
            get
                {
                Version versionToUse = null;

                // Product-based types fall back from one product version to the other and then to
                // the file versions; file-based types fall back the other way round.
                switch ( _validVersionType )
                    {
                    case VersionType.ProductVersion:
                        if ( !Version.VersionIsEmpty( _productVersion ) )
                            {
                            versionToUse = _productVersion;
                            }
                        else if ( !Version.VersionIsEmpty( _productVersionByComponents ) )
                            {
                            versionToUse = _productVersionByComponents;
                            }
                        else if ( !Version.VersionIsEmpty( _fileVersion ) )
                            {
                            versionToUse = _fileVersion;
                            }
                        else if ( !Version.VersionIsEmpty( _fileVersionByComponents ) )
                            {
                            versionToUse = _fileVersionByComponents;
                            }
                        break;
                    case VersionType.FileVersion:
                        if ( !Version.VersionIsEmpty( _fileVersion ) )
                            {
                            versionToUse = _fileVersion;
                            }
                        else if ( !Version.VersionIsEmpty( _fileVersionByComponents ) )
                            {
                            versionToUse = _fileVersionByComponents;
                            }
                        else if ( !Version.VersionIsEmpty( _productVersion ) )
                            {
                            versionToUse = _productVersion;
                            }
                        else if ( !Version.VersionIsEmpty( _productVersionByComponents ) )
                            {
                            versionToUse = _productVersionByComponents;
                            }
                        break;
                    case VersionType.ProductVersionByComponents:
                        if ( !Version.VersionIsEmpty( _productVersionByComponents ) )
                            {
                            versionToUse = _productVersionByComponents;
                            }
                        else if ( !Version.VersionIsEmpty( _productVersion ) )
                            {
                            versionToUse = _productVersion;
                            }
                        else if ( !Version.VersionIsEmpty( _fileVersion ) )
                            {
                            versionToUse = _fileVersion;
                            }
                        else if ( !Version.VersionIsEmpty( _fileVersionByComponents ) )
                            {
                            versionToUse = _fileVersionByComponents;
                            }
                        break;
                    case VersionType.FileVersionByComponents:
                        if ( !Version.VersionIsEmpty( _fileVersionByComponents ) )
                            {
                            versionToUse = _fileVersionByComponents;
                            }
                        else if ( !Version.VersionIsEmpty( _fileVersion ) )
                            {
                            versionToUse = _fileVersion;
                            }
                        else if ( !Version.VersionIsEmpty( _productVersion ) )
                            {
                            versionToUse = _productVersion;
                            }
                        else if ( !Version.VersionIsEmpty( _productVersionByComponents ) )
                            {
                            versionToUse = _productVersionByComponents;
                            }
                        break;
                    default:
                        // Reached for any VersionType member not listed above, such as DbVersion
                        // or DbBetaVersion, so those values must never be stored in
                        // ValidVersionType; IsValid, ComputeNeedsUpdate and GetDistinctMatches
                        // would throw too.
                        throw new ArgumentOutOfRangeException( "ValidVersionType",
                            String.Format( "Enum value {0} does not exist in GetValidVersion property",
                                (Int32)ValidVersionType ) );
                    }

                return versionToUse;
                }
            }

        [DataMember( Name = SearchResultMatchElementName )]
        public WCFMatchResult MatchResult
            {
            get
                {
                return _matchResult;
                }
            set
                {
                _matchResult = value;
                }
            }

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

        #region Construction

        /// <summary>
        /// Does nothing without a MatchResult; otherwise it sets NeedsUpdate and DBVersionType on
        /// the match result by comparing the database versions with GetValidVersion.
        /// </summary>
        public void ComputeNeedsUpdate( bool includeBetaUpdates )
            {
            if ( MatchResult != null )
                {
                if ( includeBetaUpdates )
                    {
                    //By default the search will return and parse the Production Version, in most cases that will be what we want
                    //however if there is a Beta version that we are looking for then we will set the match result
                    //if we are allowed to update using beta versions and the Beta version is newer than the version on our system
                    if ( MatchResult.DBBetaProductVersion > GetValidVersion )
                        {
                        MatchResult.NeedsUpdate = true;
                        MatchResult.DBVersionType = VersionType.DbBetaVersion;
                        // Returning early skips the production comparison, so a newer beta wins
                        // even when production is also newer.
                        return;
                        }
                    }

                // NeedsUpdate is set both ways here, so an earlier true from a previous call does
                // not stick when the versions now match.
                if ( MatchResult.DBProductVersion > GetValidVersion )
                    {
                    MatchResult.NeedsUpdate = true;
                    }
                else
                    {
                    MatchResult.NeedsUpdate = false;
                    }

                MatchResult.DBVersionType = VersionType.DbVersion;
                }
            }

        #endregion

        #region Methods

        #region Public

        /// <summary>
        /// Requires a manufacturer, a name and at least one non-empty version; with
        /// includeMatchResult the match result must also exist and pass its own IsValid. Note that
        /// GetValidVersion throws for an unlisted ValidVersionType.
        /// </summary>
        public bool IsValid( bool includeMatchResult )
            {
            return !String.IsNullOrEmpty( ProductManufacturer ) && !String.IsNullOrEmpty( ProductName ) &&
                   GetValidVersion != null && ( !includeMatchResult || _matchResult != null && _matchResult.IsValid() );
            }

        /// <summary>
        /// Builds a string key by joining name, manufacturer when present, the database product id
        /// when matched, and "0" or "1" for MD5 presence; for example "Viewer", "Maker", id 42 and
        /// an MD5 give "ViewerMaker421".
        /// </summary>
        public string GetCustomHashCode()
            {
            var returnValue = ProductName;
            if ( !String.IsNullOrEmpty( ProductManufacturer ) )
                {
                returnValue += ProductManufacturer;
                }

            if ( MatchResult != null )
                {
                returnValue += MatchResult.DBProductId;
                }

            returnValue += String.IsNullOrEmpty( FileMD5 ) ? "0" : "1";

            return returnValue;
            }

        #endregion

        #region Static

        /// <summary>
        /// Keeps one result per database product id; results without a match result are dropped and
        /// a null input gives an empty array.
        /// </summary>
        public static WCFSearchResult[] GetDistinctMatches( IEnumerable<WCFSearchResult> searchResults )
            {
            if ( searchResults == null )
                {
                return new WCFSearchResult[0];
                }

            var dictionary = searchResults.Where( item => item.MatchResult != null ).GroupBy( item => item.MatchResult.DBProductId )
                .ToDictionary( item => item.Key, innerItem =>
                    innerItem.OrderBy( x => x.MatchResult.SetInactiveDueToDetectionAffinity )
                        .ThenByDescending( x => x.ProductPriority )
                        .ThenByDescending( x => x.GetValidVersion ) );
            // Each group holds at least one item, so taking the first after the ordering always
            // returns an element.
            return dictionary.Select( result => result.Value.ElementAt( 0 ) ).ToArray();
            }

        /// <summary>
        /// Returns null for a result that fails IsValid(false), so a missing match result does not
        /// stop it from being written. Null versions, MD5 and install location are written as empty
        /// strings, which the indexer reads back as empty.
        /// </summary>
        public static XElement GetXElement( WCFSearchResult matchResult )
            {
            XElement returnValue = null;
            if ( matchResult.IsValid( false ) )
                {
                returnValue = new XElement( SearchResultElementName,
                    new XAttribute( ProductManufacturerStr, matchResult.ProductManufacturer ),
                    new XAttribute( ProductNameStr, matchResult.ProductName ),
                    new XAttribute( FileVersionStr,
                        matchResult.FileVersion == null ? String.Empty : matchResult.FileVersion.ToString() ),
                    new XAttribute( ProductVersionStr,
                        matchResult.ProductVersion == null ? String.Empty : matchResult.ProductVersion.ToString() ),
                    new XAttribute( FileVersionByComponentsStr,
                        matchResult.FileVersionByComponents == null
                            ? String.Empty
                            : matchResult.FileVersionByComponents.ToString() ),
                    new XAttribute( ProductVersionByComponentsStr,
                        matchResult.ProductVersionByComponents == null
                            ? String.Empty
                            : matchResult.ProductVersionByComponents.ToString() ),
                    new XAttribute( ValidVersionTypeStr, matchResult.ValidVersionType ),
                    new XAttribute( FileMD5Str, matchResult.FileMD5 ?? String.Empty ),
                    new XAttribute( InstallLocationStr, matchResult.InstallLocation ?? String.Empty ),
                    new XAttribute( ProductPriorityStr, (Int32)matchResult.ProductPriority ) );
                // Left out when null; FromXElement then never sets it, so IsX64 stays null on the
                // way back.
                if ( matchResult.IsX64.HasValue )
                    {
                    returnValue.Add( new XAttribute( IsX64Str, matchResult.IsX64 ) );
                    }

                // The match child is written only when the match result passes its own IsValid, so
                // a product with an invalid match is written without one.
                if ( matchResult.MatchResult != null && matchResult.MatchResult.IsValid() )
                    {
                    var xElementMatch = new XElement( SearchResultMatchElementName,
                        new XAttribute( WCFMatchResult.DBProductIdStr, matchResult.MatchResult.DBProductId ),
                        new XAttribute( WCFMatchResult.DBProductManufacturerStr,
                            matchResult.MatchResult.DBProductManufacturer ?? String.Empty ),
                        new XAttribute( WCFMatchResult.DBProductNameStr,
                            matchResult.MatchResult.DBProductName ?? String.Empty ),
                        new XAttribute( WCFMatchResult.DBProductVersionStr,
                            Version.GetStringValue( matchResult.MatchResult.DBProductVersion ) ),
                        new XAttribute( WCFMatchResult.DBBetaProductVersionStr,
                            Version.GetStringValue( matchResult.MatchResult.DBBetaProductVersion ) ),
                        new XAttribute( WCFMatchResult.DBProductVersionIdStr,
                            matchResult.MatchResult.DBProductVersionId == null
                                ? String.Empty
                                : matchResult.MatchResult.DBProductVersionId.Value.ToString() ),
                        new XAttribute( WCFMatchResult.DBBetaProductVersionIdStr,
                            matchResult.MatchResult.DBBetaProductVersionId == null
                                ? String.Empty
                                : matchResult.MatchResult.DBBetaProductVersionId.Value.ToString() ),
                        new XAttribute( WCFMatchResult.DBVersionTypeStr, matchResult.MatchResult.DBVersionType ),
                        new XAttribute( WCFMatchResult.SetInactiveDueToDetectionAffinityStr,
                            matchResult.MatchResult.SetInactiveDueToDetectionAffinity.ToString() ) );

                    returnValue.Add( xElementMatch );
                    }
                }
            return returnValue;
            }

        /// <summary>
        /// Always returns the group element, empty when the array is null or empty; results that
        /// GetXElement rejects are left out.
        /// </summary>
        public static XElement GetXElement( WCFSearchResult[] searchResults )
            {
            var xElement = new XElement( SearchResultsGroupElementName );
            if ( searchResults != null && searchResults.Length > 0 )
                {
                foreach ( var searchResult in searchResults )
                    {
                    var currentXElement = GetXElement( searchResult );
                    if ( currentXElement != null )
                        {
                        xElement.Add( currentXElement );
                        }
                    }
                }
            return xElement;
            }

        /// <summary>
        /// Every attribute goes through the indexer, so unknown names on the SearchResult element
        /// also reach a match result. Only a result that passes IsValid is returned, and the match
        /// must be valid too when a MatchResult child is present; otherwise null.
        /// </summary>
        public static WCFSearchResult FromXElement( XElement xElement )
            {
            var returnValue = new WCFSearchResult();
            var includeMatch = false;
            foreach ( var xAttribute in xElement.Attributes() )
                {
                returnValue[xAttribute.Name.ToString()] = xAttribute.Value;
                }

            if ( xElement.Elements( SearchResultMatchElementName ).Count() > 0 )
                {
                includeMatch = true;
                // A new match result replaces any one created by unknown attributes on the outer
                // element, so only the child attributes fill it.
                returnValue.MatchResult = new WCFMatchResult();
                // Several MatchResult children merge into this one object, with later attributes
                // overwriting earlier ones of the same name.
                foreach ( var matchResult in xElement.Elements( SearchResultMatchElementName ) )
                    {
                    foreach ( var xAttribute in matchResult.Attributes() )
                        {
                        // Child attributes go through the same indexer, so only names this class
                        // does not handle itself reach the match result; a child attribute named
                        // like one of the constants above would set this object's own property.
                        returnValue[xAttribute.Name.ToString()] = xAttribute.Value;
                        }
                    }
                }

            if ( returnValue.IsValid( includeMatch ) )
                {
                return returnValue;
                }

            return null;
            }

        /// <summary>
        /// Reverses GetXElement for an array: each direct child is parsed whatever its element
        /// name, and children that FromXElement rejects are skipped; a null element gives an empty
        /// array.
        /// </summary>
        public static WCFSearchResult[] FromXElementParrent( XElement xElement )
            {
            var toReturn = new List<WCFSearchResult>();
            if ( xElement != null )
                {
                foreach ( var element in xElement.Elements() )
                    {
                    var searchResult = FromXElement( element );
                    if ( searchResult != null )
                        {
                        toReturn.Add( searchResult );
                        }
                    }
                }

            return toReturn.ToArray();
            }

        #endregion

        #endregion
        }
    }
