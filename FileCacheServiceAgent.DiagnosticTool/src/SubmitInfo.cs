namespace FileCacheServiceAgent.DiagnosticTool
{
	/// <summary>
	/// A row of the submit queue: one file to submit to the update service.
	/// </summary>
	public class SubmitInfo
	{
		public SubmitInfo(int count)
		{
			this.Count = count;
		}

		public int Count { get; set; }

		public string UUID { get; set; }

		public string URL { get; set; }

		public string Filename { get; set; }

		public string SizeNeededInBytes { get; set; }

		public string Name { get; set; }

		public string Kbs { get; set; }

		public string Version { get; set; }

		public string Architecture { get; set; }

		public string Language { get; set; }

		public bool Recache { get; set; }

		public bool isPatchFile { get; set; }
	}
}
