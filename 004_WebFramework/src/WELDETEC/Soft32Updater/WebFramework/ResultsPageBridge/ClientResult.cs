/*
 * Four response types carry reply data. Each adds fields to Soft32UpdaterResponseBaseClass, and
 * each field is exposed through a get/set property that stores and returns the value unchanged,
 * with no checks or conversion. Results are held as strings, except the flag in ErrorOccurred,
 * which is a bool.
 */
namespace WELDETEC.Soft32Updater.WebFramework.ResultsPageBridge
    {    
    /// <summary>
    /// Runtime serialization handles fields, so the private backing fields are what get written,
    /// and every base type in the chain must also be serializable.
    /// </summary>
    [System.SerializableAttribute()]
    public class PingResponse : Soft32UpdaterResponseBaseClass
        {
        /// <summary>
        /// The setter keeps whatever it is given, so null or empty text passes through unchanged.
        /// </summary>
        private string protocolVersion;
        public string ProtocolVersion
            {
            get
                {
                return this.protocolVersion;
                }
            set
                {
                this.protocolVersion = value;
                }
            }

        private string soft32UpdaterVersion;
        public string Soft32UpdaterVersion
            {
            get
                {
                return this.soft32UpdaterVersion;
                }
            set
                {
                this.soft32UpdaterVersion = value;
                }
            }

        private string applicationState;
        public string ApplicationState
            {
            get
                {
                return this.applicationState;
                }
            set
                {
                this.applicationState = value;
                }
            }
        }

    [System.SerializableAttribute()]
    public class ShowSettingsWindowResponse : Soft32UpdaterResponseBaseClass
        {
        /// <summary>
        /// This is a string rather than a bool, so any text is accepted and a reader has to compare
        /// the text itself.
        /// </summary>
        private string settingsWindowShowed;
        public string SettingsWindowShowed
            {
            get
                {
                return this.settingsWindowShowed;
                }
            set
                {
                this.settingsWindowShowed = value;
                }
            }
        }

    [System.SerializableAttribute()]
    public class ScanResponse : Soft32UpdaterResponseBaseClass
        {
        private string scanStarted;
        public string ScanStarted
            {
            get
                {
                return this.scanStarted;
                }
            set
                {
                this.scanStarted = value;
                }
            }
        }

    [System.SerializableAttribute()]
    public class ErrorOccurred : Soft32UpdaterResponseBaseClass
        {
        /// <summary>
        /// This flag stays false until it is set, even when Message holds text.
        /// </summary>
        private bool error;
        public bool Error
            {
            get
                {
                return this.error;
                }
            set
                {
                this.error = value;
                }
            }

        /// <summary>
        /// Message starts as null and is not tied to Error in any way.
        /// </summary>
        private string message;
        public string Message
            {
            get
                {
                return this.message;
                }
            set
                {
                this.message = value;
                }
            }
        }
    }
