/*
 * Keeps a catalogue of cached updates in the XML file CacheMetaData.xml inside the cache folder,
 * and mirrors it in an in-memory XDocument. The constructor creates the file if it is absent,
 * loads it, and sorts each Update entry into cached, pending and failed collections that the
 * caller supplies. If the load fails as XML, RecoverCacheMetaData salvages the readable entries
 * into a fresh file. The instance mutators change the document under _writeLock and then rewrite
 * the whole file through WriteCacheMetaDataFile. The static RepairCacheMetaData works on the file
 * directly: it checks the file's health and rewrites it with only checksummed, non-duplicate
 * entries, and when not at startup it disables caching around the rewrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TelriLin.Contracts.Logging;
using FileCacheServiceAgent.Update.Objects;

namespace FileCacheServiceAgent.Update
{
    /// <summary>
    /// Entries written by Add and CloneElement carry the same fifteen child elements in a fixed
    /// order. Readers call Element(...).Value on those children, so an entry missing a child makes
    /// that read throw a NullReferenceException.
    /// </summary>
    internal class CacheMetaData
    {
		private readonly IMspLog _log;
        public static readonly string MetaDataFileName = "CacheMetaData.xml";
        /// <summary>
        /// Stays null when the constructor's load fails and no rebuild succeeds; the mutators that
        /// check it then log an error and write nothing.
        /// </summary>
        private XDocument _document;
        /// <summary>
        /// Full path of the catalogue file, built from the cache folder with a backslash separator.
        /// </summary>
        private string _repository;
		/// <summary>
		/// Guards every change to _document. C# locks are reentrant, so RecoverCacheMetaData can
		/// call Add while it already holds this lock.
		/// </summary>
		private object _writeLock;
        /// <summary>
        /// Serializes saves to disk separately from document edits; WriteCacheMetaDataFile takes it
        /// while its callers already hold _writeLock.
        /// </summary>
        private object _writeCacheMetaDataLock;

		/// <summary>
		/// Read appends to the collections passed by ref, so the caller must pass initialised
		/// instances.
		/// </summary>
		public CacheMetaData(IMspLog logger, string cacheLocation, ref ThreadSafeSlimHashSet<string> allUpdates, ref List<DownloadInfo> pending, 
			ref Dictionary<string, UploadInfo> availableUpdates, ref bool patchItFailed)
        {
			_log = logger;
			_writeLock = new object();
			_writeCacheMetaDataLock = new object();

            _repository = cacheLocation + "\\" + MetaDataFileName;
            // An empty catalogue is created so that Load has a file to read. If creation fails,
            // Load throws FileNotFoundException, which lands in the general catch and leaves
            // _document null.
            if (!File.Exists(_repository))
            {
                CreateCacheMetaData();
            }
            _document = null;
            try
            {
                _document = XDocument.Load(_repository);
                Read(ref allUpdates, ref pending, ref availableUpdates, ref patchItFailed);
            }
            catch(XmlException xe)
			{
				_log.Error("XML Exception reading Cache MetaData ", xe);
				_log.ErrorFormat("Attempting to repair meta data xml");
				// RecoverCacheMetaData returns true only when its own streaming read hit an error
				// and the file was rebuilt. _document then points at the rebuilt file, so Read can
				// run on it.
				bool repair = RecoverCacheMetaData();		  
				if(repair)
				{
					Read(ref allUpdates, ref pending, ref availableUpdates, ref patchItFailed);
				}				  
			}
            catch (Exception e)
            {
				// Failures other than XML parsing leave _document null and the caller's
				// collections unfilled.
				_log.ErrorFormat("Couldn't load cache meta data. {0}", e);
            }
        }

        /// <summary>
        /// Writes an empty Updates root with version "1.0", overwriting any existing file. Returns
        /// false on any failure so that callers can skip reloading.
        /// </summary>
        private bool CreateCacheMetaData()
        {
            try
            {
                XDocument xDocument = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("Updates",
                        new XAttribute("version", "1.0")
                    )
                );

                xDocument.Save(_repository);
            }
            catch (Exception e)
            {
				_log.Error("CreateCacheMetaData(): Couldn't save new CacheMetaData.xml", e);
				return false;
            }

            return true;
        }

	    /// <summary>
	    /// Salvages entries from a damaged file: it streams the file, keeps every Update element
	    /// read before the first error, replaces the file with an empty catalogue and re-adds the
	    /// salvaged entries. Returns true only when an error forced this rebuild.
	    /// </summary>
	    public bool RecoverCacheMetaData()
		{
			List<Objects.Update> updateList = new List<Objects.Update> ();
			bool repair = false;
			lock (_writeLock)
			{
				try
				{
					_log.Debug("RecoverCacheMetaData(): Reading cache meta data xml " + _repository );
					// A forward-only reader is used so that entries appearing before the corrupt
					// point can still be pulled out one at a time.
					using (XmlReader r = XmlReader.Create(_repository))
					{
						while (r.Read())
						{
							if (r.NodeType == XmlNodeType.Element && r.LocalName == "Update")
							{
								// XNode.ReadFrom materialises the current element's subtree and
								// moves the reader past it.
								Objects.Update u = new Objects.Update((XElement)XNode.ReadFrom(r));
								updateList.Add(u);
							}
						}
					}
				}
				catch (Exception e)
				{
					_log.Debug("RecoverCacheMetaData(): Exception reading meta data xml, setting repair to true", e);
					// Entries collected before the exception are kept for the rebuild.
					repair = true;
				}
				_log.DebugFormat("RecoverCacheMetaData(): Found [{0}] updates during read, Repair [{1}]", updateList.Count, repair);

				// When the whole file streams without error, the file is left untouched and
				// _document is not reassigned.
				if (repair)
				{
					// The damaged file is copied aside before CreateCacheMetaData overwrites it.
					CreateBackUp(_repository);
					_log.Debug("RecoverCacheMetaData(): Writing a new meta data xml to" + _repository );
					if (CreateCacheMetaData())
					{
						// The rebuilt file is reloaded so that Add, which appends to _document,
						// works on the new empty root.
						_document = System.Xml.Linq.XDocument.Load(_repository);
						_log.DebugFormat("RecoverCacheMetaData(): Adding [{0}] valid updates", updateList.Count);
						foreach(Objects.Update u in updateList)
						{
							// Each Add saves the whole file, so n salvaged entries cause n writes.
							Add(u);
						}
					}
				}
			}
			_log.Debug("RecoverCacheMetaData(): Complete");
			return repair;
		}

        /// <summary>
        /// Appends one entry built from an Update object and saves the file. Returns false when
        /// there is no document or when building or appending throws.
        /// </summary>
        public bool Add(FileCacheServiceAgent.Update.Objects.Update u)
        {
            lock (_writeLock)
            {
                if (_document == null)
                {
					_log.Error("Couldn't write to meta data as there is no XDocument object");
                    return false;
                }

                try
                {
                    // A null Url or Name makes the XCData constructor throw; the catch below turns
                    // that into false. Other null string fields are written as empty.
                    _document.Element("Updates").Add(
                        new XElement("Update",
                            new XElement("Uuid", u.Uuid),
                            new XElement("Url", new XCData(u.Url)),
                            new XElement("Filename", new XCData(string.IsNullOrEmpty(u.Filename) ? "" : u.Filename)),
                            new XElement("Name", new XCData(u.Name)),
                            new XElement("SizeNeededInBytes", u.SizeNeededInBytes),
                            new XElement("KBs", u.KBs),
                            new XElement("Version", u.Version),
                            new XElement("Architecture", u.Architecture),
                            new XElement("Language", u.Language),
                            new XElement("CachedDateTime", string.IsNullOrEmpty(u.CachedDateTime) ? "" : u.CachedDateTime),
                            new XElement("CachedLocation", string.IsNullOrEmpty(u.CachedLocation) ? "" : u.CachedLocation),
                            new XElement("SizeInBytes", string.IsNullOrEmpty(u.SizeInBytes) ? "" : u.SizeInBytes),
                            new XElement("Checksum", string.IsNullOrEmpty(u.Checksum) ? "" : u.Checksum),
                            new XElement("DownloadError", u.DownloadError),
                            new XElement("DownloadAttempts", u.DownloadAttempts.ToString())
                            )
                        );

                    // The file is rewritten after every single append.
                    WriteCacheMetaDataFile();
                }
                catch (Exception e)
                {
					_log.ErrorFormat("Couldn't write to cache meta data. {0}", e);
                    return false;
                }

                return true;
            }
        }

		/// <summary>
		/// Appends a brand-new entry whose cache fields are empty and whose DownloadError is
		/// "Pending". On the next load, Read treats that combination as waiting for download.
		/// </summary>
		public bool Add(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs,
			string version, string architecture, string language, string downloadAttempts)
		{
			lock (_writeLock)
			{
				if (_document == null)
				{
					_log.Error("Couldn't write to meta data as there is no XDocument object");
					return false;
				}

				try
				{
                    _document.Element("Updates").Add(
                        new XElement("Update",
                            new XElement("Uuid", uuid),
                            new XElement("Url", new XCData(url)),
                            new XElement("Filename", new XCData(string.IsNullOrEmpty(filename) ? "" : filename)),
                            new XElement("Name", new XCData(name)),
                            new XElement("SizeNeededInBytes", sizeNeededInBytes),
                            new XElement("KBs", kbs),
                            new XElement("Version", version),
                            new XElement("Architecture", architecture),
                            new XElement("Language", language),
                            new XElement("CachedDateTime", string.Empty),
                            new XElement("CachedLocation", string.Empty),
                            new XElement("SizeInBytes", string.Empty),
                            new XElement("Checksum", string.Empty),
                            new XElement("DownloadError", "Pending"),
                            new XElement("DownloadAttempts", downloadAttempts)
                            )
                        );

					WriteCacheMetaDataFile();
				}
				catch (Exception e)
				{
					_log.ErrorFormat("Couldn't write to cache meta data. {0}", e);
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Deletes every entry with this uuid, then saves the file. Returns true even when nothing
		/// matched.
		/// </summary>
		public bool Remove(string uuid)
		{
			lock (_writeLock)
			{
				if (_document == null)
				{
					_log.Error("Couldn't write to meta data as there is no XDocument object");
					return false;
				}

				// Uuids are compared exactly and case-sensitively. The query runs lazily inside
				// the try below, so an entry without a Uuid child throws there and the method
				// returns false.
				var query = from e in _document.Root.Elements("Update").Where(e => e.Element("Uuid").Value.Equals(uuid))
							select e;
				try
				{
					// The matches are copied to a list first, because removing nodes while LINQ
					// walks the sibling sequence could end the walk early.
					foreach (XElement r in query.ToList())
					{
						r.Remove();
					}
					WriteCacheMetaDataFile();
				}
				catch (Exception e)
				{
					_log.ErrorFormat("Couldn't remove uuid {0}. {1}", uuid, e);
					return false;
				}
			}
			return true;
		}

        /// <summary>
        /// Scans every Update element at any depth and returns the first whose Url matches,
        /// ignoring case. Returns null when nothing matches or when the scan throws, for example
        /// when _document is null.
        /// </summary>
        public Objects.Update GetUpdateByURL(string url)
        {
            try
            {
                IEnumerable<Objects.Update> updates = from u in _document.Descendants("Update") select new Objects.Update(u);

                foreach (Objects.Update u in updates)
                {
                    if (u.Url.Equals(url, StringComparison.OrdinalIgnoreCase))
                    {
                        return u;
                    }
                }
            }
            catch (Exception e)
            {
				_log.ErrorFormat("Exception occured looking for url: {0}. {1}", url, e);
            }

            return null;
        }

        /// <summary>
        /// Marks an entry as cached: it sets the location, size, checksum, timestamp and
        /// DownloadError "None", increments DownloadAttempts, copies the entry into ui and saves
        /// the file. Returns false when the document is missing or no entry has this uuid.
        /// </summary>
        public bool UpdateDownloadSuccess(string uuid, string cachedLocation, string size, string checksum, ref UploadInfo ui)
        {
            lock (_writeLock)
            {
                if (_document == null)
                {
					_log.Error("Couldn't write to meta data as there is no XDocument object");

                    return false;
                }

                // The query is lazy, so each Count() call below walks the document again.
                var query = (from e in _document.Root.Elements("Update").Where(e => e.Element("Uuid").Value.Equals(uuid))
                             select e);
                
				try
				{
					if (query.Count() == 0)
					{
						_log.ErrorFormat("There is no update in cache meta with uuid {0}. Cannot update meta data.", uuid);
						return false;
					}
					else if (query.Count() > 1)
					{
						_log.ErrorFormat("There are {0} duplicate updates in cache meta with uuid {1}. Will attempt to update meta data.", query.Count() - 1, uuid);

						// When the cleanup succeeds, the duplicates collapse into one entry at the
						// end of the root, and the rebuilt query finds that single entry. When it
						// fails, the query still matches every copy, and the loop below updates
						// each of them.
						if (RemoveDuplicateEntries(uuid, ref query))
						{
							query = (from e in _document.Root.Elements("Update").Where(e => e.Element("Uuid").Value.Equals(uuid))
									 select e);
							_log.ErrorFormat("Now there are {0} duplicate updates in cache meta with uuid {1}.", query.Count() - 1, uuid);
						}
					}
				}
				catch (Exception e)
				{
					_log.ErrorFormat("Couldn't retrieve query count. {0}", e);
					return false;
				}

					
					
				// Each remaining match receives the same values. If more than one remains, ui ends
				// up holding the fields of the last one.
				foreach (XElement r in query)
				{
                    var now = GetCachedDateTimeString(DateTime.Now);
                    r.Element("CachedDateTime").Value = now;
                    r.Element("CachedLocation").Value = cachedLocation;
                    r.Element("SizeInBytes").Value = size;
                    r.Element("Checksum").Value = checksum;
                    // "None" together with a non-empty CachedLocation is what makes Read count the
                    // entry as cached.
                    r.Element("DownloadError").Value = "None";

					//build update
                    ui.UUID = r.Element("Uuid").Value;
                    ui.BinaryName = r.Element("Filename").Value;
                    ui.URL = r.Element("Url").Value;
                    ui.Name = r.Element("Name").Value; //Name
                    ui.KBs = r.Element("KBs").Value;
                    ui.Version = r.Element("Version").Value;
                    ui.Architecture = r.Element("Architecture").Value;
                    ui.Language = r.Element("Language").Value;
                    ui.CachedDateTime = r.Element("CachedDateTime").Value;
                    ui.CachedLocation = r.Element("CachedLocation").Value;
                    ui.SizeInBytes = r.Element("SizeInBytes").Value;
                    ui.Checksum = r.Element("Checksum").Value;
                    int nDownloadAttempts = 0; // nDownloadAttempt is the number of downloads attempted on this patch; 0 if this is the 1st attempt
                    
					// Before implementing the retries per UUID, r.Element("DownloadAttempts") can be null		
					if (r.Element("DownloadAttempts") != null)
					{
						//we need to increment the number of attempts
                        nDownloadAttempts = (Int32.Parse(r.Element("DownloadAttempts").Value)) + 1;
					}
                    // SetElementValue creates the DownloadAttempts child when it is missing, so an
                    // old entry without it gets "0", and a stored "2" becomes "3".
                    r.SetElementValue("DownloadAttempts", nDownloadAttempts.ToString());
				}
					// A single save covers all changes made in the loop.
					WriteCacheMetaDataFile();

				return true;
			}
		}

        /// <summary>
        /// Builds year-month-day hour:minute:second followed by the AM/PM designator, with no zero
        /// padding. Hour is the 24-hour value, so 14:05:09 gives "14:5:9 PM" after the date part.
        /// The designator comes from the current culture.
        /// </summary>
        private static string GetCachedDateTimeString(DateTime dateTime) {
            return dateTime.Year.ToString() + "-" + dateTime.Month.ToString() + "-" + dateTime.Day.ToString() + " " + dateTime.Hour.ToString() + ":" + dateTime.Minute.ToString() + ":" + dateTime.Second.ToString() + " " + dateTime.ToString("tt");
        }

        /// <summary>
        /// Marks a download as failed: it clears the cache fields, stores the error text and
        /// increments DownloadAttempts, then saves the file. On a missing document or an unknown
        /// uuid it logs and returns without writing.
        /// </summary>
        public void UpdateDownloadFailed(string uuid, string errorMessage)
        {
            lock (_writeLock)
            {
                if (_document == null)
                {
					_log.Error("Couldn't write to meta data as there is no XDocument object");
                    return;
                }

                //get uuid
                var query = (from e in _document.Root.Elements("Update").Where(e => e.Element("Uuid").Value.Equals(uuid))
                        select e);

				try
				{
					if (query.Count() == 0)
					{
						_log.ErrorFormat("There is no update in cache meta with uuid {0}. Cannot update meta data.", uuid);
						return;
					}
					else if (query.Count() > 1)
					{
						_log.ErrorFormat("There are {0} duplicate update(s) in cache meta with uuid {1}. Will attempt to update meta data.", query.Count() - 1, uuid);

						if (RemoveDuplicateEntries(uuid, ref query))
						{
							query = (from e in _document.Root.Elements("Update").Where(e => e.Element("Uuid").Value.Equals(uuid))
									 select e);
							_log.ErrorFormat("Now there are {0} duplicate updates in cache meta with uuid {1}.", query.Count() - 1, uuid);
						}
					}
				}
				catch (Exception e)
				{
					_log.ErrorFormat("Couldn't retrieve query count. {0}", e);
					return;
				}
				


				foreach (XElement r in query)
				{
                    // With the cache fields cleared, Read will not count the entry as cached.
                    r.Element("CachedDateTime").Value = "";
                    r.Element("CachedLocation").Value = "";
                    r.Element("SizeInBytes").Value = "";
                    r.Element("Checksum").Value = "";
                    // Any text other than "None" or "Pending" puts the entry in Read's
                    // download-error group, which is queued for download again. An errorMessage of
                    // exactly "Pending" would make it look pending instead.
                    r.Element("DownloadError").Value = string.IsNullOrEmpty(errorMessage) ? "Failed" : errorMessage;

                    int nDownloadAttempts = 0; // nDownloadAttempt is the number of downloads attempted on this patch; 0 if this is the 1st attempt
                    
					// Before implementing the retries per UUID, r.Element("DownloadAttempts") can be null		
					if (r.Element("DownloadAttempts") != null)
					{
						//we need to increment the number of attempts
                        nDownloadAttempts = (Int32.Parse(r.Element("DownloadAttempts").Value)) + 1;
					}

                    r.SetElementValue("DownloadAttempts", nDownloadAttempts.ToString());
                }

                WriteCacheMetaDataFile();
            }
        }
        
        /// <summary>
        /// Health check and repair of the catalogue file, independent of any instance. It returns
        /// true when the check, and any repair it triggers, completes. xmlIsCorrupt is set when the
        /// counting load fails to parse.
        /// </summary>
        public static bool RepairCacheMetaData(string cacheLocation, bool startUp, IMspLog _log, out bool xmlIsCorrupt)
        {
            if (startUp)
            {
                _log.InfoFormat("Starting repair of the cache during startup.");
            }
            else
            {
                _log.InfoFormat("Starting repair of the cache during HealthCheck.");
            }
            xmlIsCorrupt = false;
            string cacheMetaDataLocation;
            int total = 0;
            int withoutChecksum = 0;
            int pending = 0;
            int succeeded = 0;
            int healthyUpdates = 0;
            int totalUpdates = 0;
            int totalDistinctUpdates = 0;

            bool duplicatesFound = false;

            cacheMetaDataLocation = System.IO.Path.Combine(cacheLocation, MetaDataFileName);
            // A missing file has nothing to check and counts as success.
            if (!File.Exists(cacheMetaDataLocation))
            {
                _log.InfoFormat("{0} doesn't exist yet; returning.", cacheMetaDataLocation);
                return true;
            }
            // The comparer decides which checksummed entries count as copies of each other.
            UpdateXElementComparer comparer = new UpdateXElementComparer(_log);
            try
            {

                XElement xmlUpdates = XElement.Load(cacheMetaDataLocation);

                // The log reports the records with an empty Checksum as updates in error states.
                withoutChecksum = (from updates in xmlUpdates.Elements("Update") where updates.Element("Checksum").Value == "" select updates).Count();

                succeeded = (from updates in xmlUpdates.Elements("Update") where updates.Element("DownloadError").Value == "None" select updates).Count();

                pending = (from updates in xmlUpdates.Elements("Update") where updates.Element("DownloadError").Value == "Pending" select updates).Count();
                // Descendants also counts nested Update elements, unlike the Elements queries
                // around it.
                total = xmlUpdates.Descendants("Update").Count();

                totalUpdates = (from updates in xmlUpdates.Elements("Update") where updates.Element("Checksum").Value != "" select updates).Count();
                // Distinct keeps one element per group the comparer treats as equal. With 5
                // checksummed entries forming two equal pairs, 3 are distinct and 2 duplicates are
                // reported.
                totalDistinctUpdates = (from updates in xmlUpdates.Elements("Update") where updates.Element("Checksum").Value != "" select updates).Distinct(comparer).Count();

                if (totalUpdates != totalDistinctUpdates)
                {
                    duplicatesFound = true;
                    _log.ErrorFormat("Duplicates found {0}", (totalUpdates - totalDistinctUpdates));
                }
                else
                {
                        _log.InfoFormat("No Duplicates found {0}", (totalUpdates - totalDistinctUpdates));
                }
            }
            catch (XmlException e)
            {
				_log.ErrorFormat("RepairCacheMetaData(): XMLException, setting xmlIsCorrupt to true {0}", e);
				xmlIsCorrupt = true;
			}
			catch (Exception e)
			{
                _log.ErrorFormat("Couldn't calculate the required counters from CacheMetaData.xml due to possible corruption {0}", e );
            }

            try
            {
                // The file counts as healthy only when the entries with an empty checksum are
                // exactly the pending ones and no duplicates exist. With 3 empty-checksum entries
                // of which 2 are Pending, 3 differs from 2 and a repair starts.
                if ( (pending != withoutChecksum) || duplicatesFound )
                {
                    _log.Error("CacheMetaData.xml is found to be NOT healthy");
                    _log.ErrorFormat("| Total updates          ({0})  Total updates in error states ({1})", total, withoutChecksum);
                    _log.ErrorFormat("| Total that are success ({0})  Total Pending                 ({1})", succeeded, pending);

                    // Outside startup, caching is switched off first. The code polls every five
                    // seconds, with no upper limit, until the disable is no longer in progress.
                    if (!startUp)
                    {
                        _log.Info(" Attempting to repair....Temporary disable caching");
                        UpdateManager.Instance().DisableCachingAsync();
                        _log.Info("Waiting for cache to disable...");
                        while (true)
                        {
                            if (!UpdateManager.Instance().IsDisableCachingInProgress())
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(5000);
                        }
                        _log.Info("Caching is disabled...");
                    }

                    // The current file is copied aside before it is replaced.
                    CreateBackUp(cacheMetaDataLocation);
                    _log.Debug("Repairing ...");
                    XElement cacheMetaData = XDocument.Load(cacheMetaDataLocation).Element("Updates");
                    IEnumerable<XElement> updates = cacheMetaData.Elements("Update");

                    // Only checksummed entries survive, the first of each group the comparer
                    // treats as equal. Pending and failed entries, whose checksum is empty, are
                    // dropped from the rewritten file.
                    IEnumerable<XElement> query = updates.Where(x =>
                                                         (x.Element("Checksum").Value != "")
                                                        ).Distinct(comparer);

                    // The lazy query is enumerated here and again by Add below. Both passes yield
                    // the same loaded elements, so the reset values are carried into the new file.
                    ResetDownloadAttempts(query, _log);

                    // A fresh root with version "1.0" replaces the whole file content.
                    XElement xmlFilteredDocument = new XElement("Updates",new XAttribute("version", "1.0"));
                    xmlFilteredDocument.Add(query);
                    _log.Debug("Writing the repaired CacheMetaData.xml after removing the unwanted updates ...");
                    xmlFilteredDocument.Save(cacheMetaDataLocation);
                    // Caching is re-enabled only in the case where this method disabled it.
                    if (!startUp)
                    {
                        _log.Info("Enabling caching....");
                        UpdateManager.Instance().EnableCaching();
                    }
                }
                else
                {
                        _log.Trace(" CacheMetaData.xml is healthy");
                }

                // Reloads from disk, so the count reflects the file as finally saved. An
                // unreadable file throws here, and the method returns false.
                healthyUpdates = XDocument.Load(cacheMetaDataLocation).Descendants("Update").Count();
                _log.Trace("----------------------------- Cache Health Check RepairCacheMetaData -----------------------------------");
                _log.TraceFormat("| Total healthy updates checked({0}) available to Agents", healthyUpdates);
                return true;
            }
            catch (Exception e)
            {
                _log.ErrorFormat("Failed to repair Cache {0}", e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// For each entry that has reached the attempt cap, and whose timestamp is at least the
        /// reset period old, the attempt count returns to 0 and the timestamp is set to now.
        /// Entries whose values do not parse are left unchanged.
        /// </summary>
        private static void ResetDownloadAttempts(IEnumerable<XElement> updates,  IMspLog _log)  {
            try {
                foreach(XElement u in updates) {
                    int downloadAttempts = 0;
                    DateTime cachedDateTime;
                    // Both values must parse. An empty CachedDateTime, for instance, fails
                    // DateTime.TryParse and leaves the entry as it is.
                    if (Int32.TryParse(u.Element("DownloadAttempts").Value, out downloadAttempts) && downloadAttempts >= UpdateManager.MAX_DOWNLOAD_ATTEMPTS &&
                        DateTime.TryParse(u.Element("CachedDateTime").Value, out cachedDateTime)) {

                        if (DateTime.Now.Subtract(cachedDateTime) >= UpdateManager.RESET_DOWNLOAD_ATTEMPTS_PERIOD) {
                            _log.Info("ResetDownloadAttempts => Resetting DownloadAttempts for update " + u.Element("Uuid").Value +
                                    " (DownloadAttempts = " + u.Element("DownloadAttempts").Value + ", CachedDateTime = " + u.Element("CachedDateTime").Value + ")");
                            u.Element("DownloadAttempts").Value = "0";
                            // Restamping starts the reset period again from now.
                            u.Element("CachedDateTime").Value = GetCachedDateTimeString(DateTime.Now);
                        }
                    }
                }
            }
            catch (Exception e) {
                // An entry missing a child throws, which stops the loop for all entries after it.
                _log.Error("ResetDownloadAttempts => Error when resetting download attempts: " + e.Message, e);
                }
        }

        /// <summary>
        /// Copies the file to the same name plus ".backup", overwriting any earlier backup. Returns
        /// false on any failure instead of throwing.
        /// </summary>
        public static bool CreateBackUp(string fileName)
        {
            try
            {
                File.Copy(fileName, fileName + ".backup", true);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sorts each entry into one group, checked in this order: empty uuid (invalid); download
        /// error text (failed and queued for download again); no cached location (pending
        /// download); otherwise cached. It then logs the counters and lists the entries of each
        /// non-cached group.
        /// </summary>
        private void Read(ref ThreadSafeSlimHashSet<string> allUpdates, ref List<DownloadInfo> pending, 
			ref Dictionary<string, UploadInfo> availableUpdates, ref bool patchItFailed)
        {
            UInt64 nTotalUpdates = 0;
            UInt64 nValidUpdates = 0;
            UInt64 nUpdatesFail = 0;
            UInt64 nInvalidUUID = 0;
			UInt64 nCachedUpdates = 0;
			UInt64 nPendingDownload = 0;
			UInt64 nDownloadError = 0;

			List<Objects.Update> pendingDownloadList = new List<Objects.Update>();
			List<Objects.Update> downloadErrorList = new List<Objects.Update>();
			List<Objects.Update> invalidUUIDList = new List<Objects.Update>();

			// Descendants picks up Update elements at any depth, not only direct children of the
			// root.
			IEnumerable<Objects.Update> updates = from u in _document.Descendants("Update") select new Objects.Update(u);

            foreach (Objects.Update u in updates) //each update
            {
                nTotalUpdates ++;
				string downloadError = u.DownloadError;
				// "None" and "Pending" mark a normal state and are not treated as errors.
				if (downloadError == "None" || downloadError == "Pending")
				{
					downloadError = string.Empty;
				}

                if (string.IsNullOrEmpty(u.Uuid))
                {
					_log.ErrorFormat("Encountered empty uuid. uuid:{0} url:{1} name:{2} kbs:{3} version:{4} architecture:{5} language:{6} cachedLocation:{7} sizeinbytes:{8} checksum:{9} downloaderror{10}",
						u.Uuid, u.Url, u.Name, u.KBs, u.Version, u.Architecture, u.Language, u.CachedLocation, u.SizeInBytes, u.Checksum, u.DownloadError);
                    nInvalidUUID++;
                    nUpdatesFail++;
					invalidUUIDList.Add(u);
                }
				else if (downloadError.Length > 0)
				{
					nDownloadError++;
					nUpdatesFail++;
					downloadErrorList.Add(u);
					DownloadInfo d = new DownloadInfo(u.Uuid, u.Url, u.SizeNeededInBytes, u.KBs);
					// Failed entries are added to the same pending list as new ones, so they are
					// downloaded again.
					pending.Add(d);
				}
				else if (string.IsNullOrEmpty(u.CachedLocation)) // update does not have either cached location or download error; it is pending download
				{
					nValidUpdates++;
					nPendingDownload++;
					pendingDownloadList.Add(u);
					DownloadInfo d = new DownloadInfo(u.Uuid, u.Url, u.SizeNeededInBytes, u.KBs);
					pending.Add(d);
				}
                else //it's valid
                {
                    // The uuid is added before the field check below. An entry with a location but
                    // no size or checksum therefore ends up in allUpdates but not in
                    // availableUpdates.
                    allUpdates.Add(u.Uuid);
					nValidUpdates ++;
					nCachedUpdates ++;

                    //just a check, it shouldn't be needed
                    if (string.IsNullOrEmpty(u.CachedLocation) ||
                        string.IsNullOrEmpty(u.SizeInBytes) ||
                        string.IsNullOrEmpty(u.Checksum))
                    {
                        _log.ErrorFormat("Update {0} passed the valid test but it does not have all required fields. cachedlocation:{1} sizeinbytes:{2} checksum:{3}", u.Uuid, u.CachedLocation, u.SizeInBytes, u.Checksum);
                        continue;
                    }

                    UploadInfo ui = new UploadInfo();
                    ui.UUID = u.Uuid;
                    ui.BinaryName = u.Filename;
                    ui.URL = u.Url;
                    ui.Name = u.Name; //Name
                    ui.KBs = u.KBs;
                    ui.Version = u.Version;
                    ui.Architecture = u.Architecture;
                    ui.Language = u.Language;
                    ui.CachedDateTime = u.CachedDateTime;
                    ui.CachedLocation = u.CachedLocation;
                    ui.SizeInBytes = u.SizeInBytes;
                    ui.Checksum = u.Checksum;
                    ui.DownloadAttempts = u.DownloadAttempts;

                    // The indexer overwrites on a repeated uuid, so the last such entry in
                    // document order wins.
                    availableUpdates[u.Uuid] = ui;
                }
            }
			
            // The counters obey valid = cached + pending, invalid = invalid uuid + download error,
            // and total = valid + invalid.
            _log.TraceFormat("| Valid updates({0}) = Cached({1}) + Pending Download({2})", nValidUpdates , nCachedUpdates, nPendingDownload);
			_log.TraceFormat("| Invalid updates({0}) = Invalid UUID({1}) + Download Error({2})", nUpdatesFail, nInvalidUUID, nDownloadError);
			_log.TraceFormat("| Total updates({0}) = Valid({1}) + Invalid({2})", nTotalUpdates, nValidUpdates, nUpdatesFail);
			if (pendingDownloadList.Count > 0)
			{
				_log.Debug("----------------------------- Pending Download -------------------------------------");
				foreach (Objects.Update u in pendingDownloadList)
				{
					_log.DebugFormat("| uuid:{0} url:{1} name:{2} sizeneededinbytes:{3} kbs:{4} version:{5} architecture:{6} language:{7} cacheLocation:{8} sizeinbytes:{9} checksum:{10} downloaderror:{11}",
						u.Uuid, u.Url, u.Name, u.SizeNeededInBytes, u.KBs, u.Version, u.Architecture, u.Language, u.CachedLocation, u.SizeInBytes, u.Checksum, u.DownloadError);
				}
			}

			if (invalidUUIDList.Count > 0)
			{
				_log.Debug("----------------------------- Invalid UUID -----------------------------------------");
				foreach (Objects.Update u in invalidUUIDList)
				{
					_log.DebugFormat("| uuid:{0} url:{1} name:{2} sizeneededinbytes:{3} kbs:{4} version:{5} architecture:{6} language:{7} cacheLocation:{8} sizeinbytes:{9} checksum:{10} downloaderror:{11}",
						u.Uuid, u.Url, u.Name, u.SizeNeededInBytes, u.KBs, u.Version, u.Architecture, u.Language, u.CachedLocation, u.SizeInBytes, u.Checksum, u.DownloadError);
				}
			}
			
			if (downloadErrorList.Count > 0)
			{
				_log.Debug("----------------------------- Download Error ---------------------------------------");
				foreach (Objects.Update u in downloadErrorList)
				{
					_log.DebugFormat("| uuid:{0} url:{1} name:{2} sizeneededinbytes:{3} kbs:{4} version:{5} architecture:{6} language:{7} cacheLocation:{8} sizeinbytes:{9} checksum:{10} downloaderror:{11}",
						u.Uuid, u.Url, u.Name, u.SizeNeededInBytes, u.KBs, u.Version, u.Architecture, u.Language, u.CachedLocation, u.SizeInBytes, u.Checksum, u.DownloadError);
				}
			}
		}

		/// <summary>
		/// Replaces every entry with this uuid by a single copy of the first one, appended at the
		/// end of the root. Three matching entries become one. The file on disk is backed up but
		/// not saved here; callers save later.
		/// </summary>
		private bool RemoveDuplicateEntries(string uuid, ref IEnumerable<XElement> query)
		{
			try
			{
				// First() throws when nothing matches; the catch returns false and leaves the
				// document unchanged.
				XElement firstOccurance = _document.Root.Elements("Update").Where(e => e.Element("Uuid").Value.Equals(uuid)).First();

				// The copy is taken before removal because the removal below also deletes this
				// first occurrence.
				XElement recentOccurance = CloneElement(firstOccurance);

				//backup
				CreateBackUp(_repository);

				//remove all duplicates
				query.ToList().ForEach(x => { x.Remove(); });

				//add the new UI
				_document.Element("Updates").Add(recentOccurance);

			}
			catch (Exception e)
			{
				_log.ErrorFormat("Error fixing duplicates. {0}", e.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Rebuilds an entry with the same child layout and CDATA wrapping that Add uses. A missing
		/// child, such as DownloadAttempts on an old entry, throws a NullReferenceException up to
		/// the caller.
		/// </summary>
		private XElement CloneElement(XElement first)
		{
			return new XElement("Update",
							new XElement("Uuid", first.Element("Uuid").Value),
							new XElement("Url", new XCData(first.Element("Url").Value)),
                            new XElement("Filename", new XCData(string.IsNullOrEmpty(first.Element("Filename").Value) ? "" : first.Element("Filename").Value)),
							new XElement("Name", new XCData(first.Element("Name").Value)),
							new XElement("SizeNeededInBytes", first.Element("SizeNeededInBytes").Value),
							new XElement("KBs", first.Element("KBs").Value),
							new XElement("Version", first.Element("Version").Value),
							new XElement("Architecture", first.Element("Architecture").Value),
							new XElement("Language", first.Element("Language").Value),
							new XElement("CachedDateTime", first.Element("CachedDateTime").Value),
							new XElement("CachedLocation", first.Element("CachedLocation").Value),
							new XElement("SizeInBytes", first.Element("SizeInBytes").Value),
							new XElement("Checksum", first.Element("Checksum").Value),
							new XElement("DownloadError", first.Element("DownloadError").Value),
							new XElement("DownloadAttempts", first.Element("DownloadAttempts").Value)
							);
		}

		/// <summary>
		/// Saves the whole in-memory document over the catalogue file. Failures are logged here and
		/// not passed back, so callers cannot tell whether the save succeeded.
		/// </summary>
		private void WriteCacheMetaDataFile()
		{
			lock (_writeCacheMetaDataLock)
			{
				try
				{
					_document.Save(_repository);
					_log.Debug("Successfully wrote to CacheMetaData.xml");
				}
				catch (Exception e)
				{
					_log.ErrorFormat("Couldn't write to CacheMetaData.xml. {0}", e);
                }
			}
		}
    }
}
