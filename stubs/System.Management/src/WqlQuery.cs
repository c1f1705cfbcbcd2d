// Part of the System.Management stand-in (see Management.cs): the WQL that it answers,
// "SELECT * | prop, prop FROM class [WHERE prop = value [AND prop <> value ...]]".
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal class WqlQuery
    {
        private static readonly Regex Statement = new Regex(
            @"^\s*select\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+from\s+(?<class>\w+)(\s+where\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // One condition: a property, = or <> or !=, then a quoted string (\ escapes the next
        // character) or a bare number or word; conditions are joined by AND.
        private static readonly Regex Condition = new Regex(
            @"\G\s*(?<prop>\w+)\s*(?<op>=|<>|!=)\s*(?:(?<q>['""])(?<str>(?:\\.|(?!\k<q>)[^\\])*)\k<q>|(?<bare>[\w.\-]+))\s*(?:and\b|$)",
            RegexOptions.IgnoreCase);

        private string[] _selected;
        private string _class;
        private readonly List<(string Property, bool Equal, string Value)> _conditions = new List<(string, bool, string)>();

        internal static WqlQuery Parse(string text)
        {
            var match = Statement.Match(text ?? "");
            if (!match.Success)
                throw InvalidQuery();
            var query = new WqlQuery
            {
                _class = match.Groups["class"].Value,
                _selected = match.Groups["props"].Value == "*" ? null : match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray()
            };
            var where = match.Groups["where"].Value;
            for (var position = 0; position < where.Length;)
            {
                var condition = Condition.Match(where, position);
                if (!condition.Success || condition.Length == 0)
                    throw InvalidQuery();
                var value = condition.Groups["bare"].Success
                    ? condition.Groups["bare"].Value
                    : Regex.Replace(condition.Groups["str"].Value, @"\\(.)", "$1");
                query._conditions.Add((condition.Groups["prop"].Value, condition.Groups["op"].Value == "=", value));
                position += condition.Length;
            }
            return query;
        }

        /// <summary>
        /// The instances of the class in the namespace that meet every condition.
        /// </summary>
        internal List<ManagementObject> Run(XElement wmiNamespace)
        {
            var wmiClass = wmiNamespace.Elements("class")
                .FirstOrDefault(c => string.Equals((string)c.Attribute("name"), _class, StringComparison.OrdinalIgnoreCase))
                ?? throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");
            var instances = wmiClass.Elements("instance").ToList();
            var known = new HashSet<string>(instances.SelectMany(i => i.Attributes()).Select(a => a.Name.LocalName), StringComparer.OrdinalIgnoreCase);
            if (instances.Count > 0 && (_selected ?? new string[0]).Concat(_conditions.Select(c => c.Property)).Any(p => !known.Contains(p)))
                throw InvalidQuery();
            return instances
                .Where(i => _conditions.All(c => string.Equals(Value(i, c.Property), c.Value, StringComparison.OrdinalIgnoreCase) == c.Equal))
                .Select(i => new ManagementObject(i, _selected))
                .ToList();
        }

        private static string Value(XElement instance, string property) =>
            instance.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, property, StringComparison.OrdinalIgnoreCase))?.Value;

        private static ManagementException InvalidQuery() => new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
    }
}
