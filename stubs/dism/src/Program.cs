// Stand-in for Windows' dism.exe (Deployment Image Servicing and Management), which Linux lacks.
// It answers the two commands that TelriLin.Common's DismUtility runs, /Online /Get-Packages
// /Format:Table and /Online /Get-PackageInfo /PackageName:<identity>, from dism-packages.txt beside
// it, and prints times in the current culture as the real tool does.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Dism
{
    internal static class Program
    {
        private class Package
        {
            public string Identity, State, ReleaseType, InstallTime, Description, InstallPackageName;
        }

        private static int Main(string[] args)
        {
            var options = args.Select(a => a.ToLowerInvariant()).ToList();
            Console.WriteLine("Deployment Image Servicing and Management tool (stand-in)");
            Console.WriteLine();
            if (!options.Contains("/online"))
                return Fail(87, "Only /Online is served.");

            var packages = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dism-packages.txt"))
                .Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('|'))
                .Select(f => new Package
                {
                    Identity = f[0], State = f[1], ReleaseType = f[2], Description = f[4], InstallPackageName = f[5],
                    InstallTime = f[3].Length == 0 ? "" : DateTime.ParseExact(f[3], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                        .ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern)
                })
                .ToList();

            if (options.Contains("/get-packages"))
            {
                if (!options.Contains("/format:table"))
                    return Fail(87, "Only /Format:Table is served.");
                var widths = new[]
                {
                    packages.Select(p => p.Identity.Length).Concat(new[] { 16 }).Max(),
                    packages.Select(p => p.State.Length).Concat(new[] { 5 }).Max(),
                    packages.Select(p => p.ReleaseType.Length).Concat(new[] { 12 }).Max(),
                    packages.Select(p => p.InstallTime.Length).Concat(new[] { 12 }).Max()
                };
                Console.WriteLine("Packages listing:");
                Console.WriteLine();
                var rule = Row(widths, widths.Select(w => new string('-', w)).ToArray());
                Console.WriteLine(rule);
                Console.WriteLine(Row(widths, "Package Identity", "State", "Release Type", "Install Time"));
                Console.WriteLine(rule);
                foreach (var p in packages)
                    Console.WriteLine(Row(widths, p.Identity, p.State, p.ReleaseType, p.InstallTime));
            }
            else if (options.Contains("/get-packageinfo"))
            {
                var name = args.FirstOrDefault(a => a.StartsWith("/packagename:", StringComparison.OrdinalIgnoreCase))?.Substring("/packagename:".Length);
                var package = packages.FirstOrDefault(p => string.Equals(p.Identity, name, StringComparison.OrdinalIgnoreCase));
                if (package == null)
                    return Fail(unchecked((int)0x800f080c), $"The package {name} is not installed.");
                Console.WriteLine("Package information:");
                Console.WriteLine();
                Console.WriteLine("Package Identity : " + package.Identity);
                Console.WriteLine("Description : " + package.Description);
                Console.WriteLine("Install Package Name : " + package.InstallPackageName);
                Console.WriteLine("Install Time : " + package.InstallTime);
                Console.WriteLine("Release Type : " + package.ReleaseType);
                Console.WriteLine("State : " + package.State);
            }
            else
            {
                return Fail(87, "Only /Get-Packages and /Get-PackageInfo are served.");
            }
            Console.WriteLine();
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static string Row(int[] widths, params string[] cells) =>
            string.Join(" | ", cells.Select((c, i) => c.PadRight(widths[i])));

        private static int Fail(int code, string message)
        {
            Console.WriteLine(code < 0 ? $"Error: 0x{code:x8}" : $"Error: {code}");
            Console.WriteLine();
            Console.WriteLine(message);
            return code;
        }
    }
}
