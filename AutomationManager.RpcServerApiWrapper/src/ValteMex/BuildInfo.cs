/*
 * Exposes static build metadata: an application name, a fixed build timestamp and the version of
 * this assembly.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace ValteMex
{
    internal class BuildInfo
    {
        public static readonly string ApplicationName = "Automation Manager";

        /// <summary>
        /// The string has no offset, so RoundtripKind leaves Kind as Unspecified.
        /// </summary>
        public static readonly DateTime BuildTime =
            DateTime.Parse("1976-07-30T00:00:00", null, DateTimeStyles.RoundtripKind);

        public static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version;
    }
}
