/*
 * Mutable description of a cached update; string properties default to empty and DownloadAttempts
 * to 0. Setting URL or CachedLocation also fills BinaryName from the last path segment, but only
 * while BinaryName is empty and that segment contains a dot. So the first setter that supplies
 * such a file name wins and later ones leave it alone. UploadInfoComparer orders instances by
 * CachedDateTime.
 */
namespace FileCacheServiceAgent.Update.Objects
{
    public class UploadInfo
    {
        #region Properties

        private string _uuid = string.Empty;
        public string UUID
        {
            get { return _uuid; }
            set { _uuid = value; }
        }

        private string _url = string.Empty;
        public string URL
        {
            get { return _url; }
            set {
                _url = value;
                // #88805: Custom update, always have empty binary name
                if (string.IsNullOrEmpty(_binaryName))
                {
                    // Splits on '/': "dir/setup.exe" gives "setup.exe", while "dir/" ends in an
                    // empty segment without a dot and leaves BinaryName empty.
                    var parts = _url.Split('/');
                    if (parts.Length >= 1)
                    {
                        var filename = parts[parts.Length - 1];
                        // A last segment without a dot, such as a folder name, is not taken as a
                        // file name.
                        if (filename.LastIndexOf('.') != -1)
                        {
                            _binaryName = filename;
                        }
                    }
                }
            }
        }

        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _kbs = string.Empty;
        public string KBs
        {
            get { return _kbs; }
            set { _kbs = value; }
        }

        private string _version = string.Empty;
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        private string _architecture = string.Empty;
        public string Architecture
        {
            get { return _architecture; }
            set { _architecture = value; }
        }

        private string _language = string.Empty;
        public string Language
        {
            get { return _language; }
            set { _language = value; }
        }

        /// <summary>
        /// Order matters: if BinaryName is set before URL or CachedLocation, those setters leave it
        /// unchanged. If it is set after them, it overwrites whatever they derived.
        /// </summary>
        private string _binaryName = string.Empty;
        public string BinaryName
        {
            get { return _binaryName; }
            set { _binaryName = value; }
        }

        private string _cachedDateTime = string.Empty;
        public string CachedDateTime
        {
            get { return _cachedDateTime; }
            set { _cachedDateTime = value; }
        }

        private string _cachedLocation = string.Empty;
        public string CachedLocation
        {
            get { return _cachedLocation; }
            set {
                _cachedLocation = value;
                // #88805: Custom update, always have empty binary name
                if (string.IsNullOrEmpty(_binaryName))
                {
                    // Same rule with backslash separators, so a Windows path ending in
                    // \cache\a.msi gives "a.msi". A path using forward slashes counts as a single
                    // segment and becomes the name whole if it contains a dot.
                    var parts = _cachedLocation.Split('\\');
                    if (parts.Length >= 1)
                    {
                        var filename = parts[parts.Length - 1];
                        if (filename.LastIndexOf('.') != -1)
                        {
                            _binaryName = filename;
                        }
                    }
                }
            }
        }

        private string _sizeInBytes = string.Empty;
        public string SizeInBytes
        {
            get { return _sizeInBytes; }
            set { _sizeInBytes = value; }
        }

        private string _checksum = string.Empty;
        public string Checksum
        {
            get { return _checksum; }
            set { _checksum = value; }
        }

        private int _downloadAttempts = 0;
        public int DownloadAttempts
        {
            get
            {
                return _downloadAttempts;
            }
            set
            {
                _downloadAttempts = value;
            }
        }


        #endregion Properties
    } 
} 
