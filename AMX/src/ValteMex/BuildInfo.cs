/*
 * Holds static build details: a fixed application name, a build time parsed from a constant, and
 * the executing assembly's version.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace ValteMex
{
    internal class BuildInfo
    {
        public static readonly string ApplicationName = "Automation Manager";
        public static readonly DateTime BuildTime = DateTime.Parse("1976-07-30T00:00:00", null, DateTimeStyles.RoundtripKind);
        public static readonly System.Version Version = Assembly.GetExecutingAssembly().GetName().Version;
    }
}
