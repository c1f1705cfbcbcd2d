/*
 * Holds the details of one file-cache submission as strings and two flags, all set once in the
 * constructor and read through getter-only properties. Besides the caller's arguments, the
 * constructor reads a client IP from the .NET Remoting call context, so that value depends on the
 * thread and call that builds the object.
 */
namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// Read-only after construction.
    /// </summary>
    public class SubmissionInfo
    {
        /// <summary>
        /// Not passed in by the caller; it is null when no string is stored under "ClientIPAddress"
        /// in the constructing thread's call context.
        /// </summary>
        private string _clientIP;
        private string _uuid;
        private string _url;
        private string _filename;
        private string _name;
        /// <summary>
        /// Size is kept as a string, not a number.
        /// </summary>
        private string _sizeNeededInBytes;
        private string _kbs;
        private string _version;
        private string _architecture;
        private string _language;
        private bool _recache;
        private bool _isPatchFile;

        /// <summary>
        /// Values are stored as given, with no checks.
        /// </summary>
        public SubmissionInfo(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache, bool IsPatchFile)
        {
            // Null arguments are kept as null, so any string property may return null.
            _uuid = uuid;
            _url = url;
            _filename = filename;
            _name = name;
            _sizeNeededInBytes = sizeNeededInBytes;
            _kbs = kbs;
            _version = version;
            _architecture = architecture;
            _language = language;
            _recache = recache;
            _isPatchFile = IsPatchFile;
            // Set by the server channel sink of the call that submits it.
            _clientIP = System.Runtime.Remoting.Messaging.CallContext.GetData("ClientIPAddress") as string;
        }

        public string ClientIP { get { return _clientIP; } }

        public string UUID { get { return _uuid; } }
        public string URL { get { return _url; } }
        public string Filename { get { return _filename; } }
        public string Name { get { return _name; } }
        /// <summary>
        /// Callers that need a number must parse it themselves and handle a null or non-numeric
        /// value.
        /// </summary>
        public string SizeNeededInBytes { get { return _sizeNeededInBytes; } }
        public string KBs { get { return _kbs; } }
        public string Version { get { return _version; } }
        public string Architecture { get { return _architecture; } }
        public string Language { get { return _language; } }
        public bool Recache { get { return _recache; } }
        public bool IsPatchFile { get { return _isPatchFile; } }
    }
}
