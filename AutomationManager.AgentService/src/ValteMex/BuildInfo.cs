/*
 * Static build details: a name, the version read from the executing assembly's metadata, and a
 * fixed build time parsed at type initialization.
 */
using System;
using System.Reflection;

namespace ValteMex
{
	internal class BuildInfo
	{
		public static readonly string ApplicationName = "Automation Manager";
		public static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version;
		public static readonly DateTime BuildTime = DateTime.Parse("1976-07-30T00:00:00", null, System.Globalization.DateTimeStyles.RoundtripKind);
	}
}
