namespace FileCacheServiceAgent.DiagnosticTool
{
	using System.Collections.Generic;

	/// <summary>
	/// A row of the available updates list, built from the update service's DownloadInfo answer.
	/// </summary>
	public class UpdateInfo
	{
		public UpdateInfo(int count, Dictionary<string, string> info)
		{
			this.Count = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
			this.Uuid = Get(info, "uuid");
			this.Name = Get(info, "name");
			this.KBs = Get(info, "kbs");
			this.Filename = Get(info, "filename");
			this.SizeInBytes = Get(info, "sizeinbytes");
			this.CachedLocation = Get(info, "cachedLocation");
			this.Checksum = Get(info, "checksum");
			this.UpdatePresent = string.Compare(Get(info, "isupdatepresent"), "true", System.StringComparison.OrdinalIgnoreCase) == 0;
		}

		public string Count { get; set; }

		public string Uuid { get; set; }

		public string Name { get; set; }

		public string KBs { get; set; }

		public string Filename { get; set; }

		public string SizeInBytes { get; set; }

		public string CachedLocation { get; set; }

		public string Checksum { get; set; }

		public bool UpdatePresent { get; set; }

		private static string Get(Dictionary<string, string> info, string key)
		{
			return info.TryGetValue(key, out string value) ? value ?? string.Empty : string.Empty;
		}
	}
}
