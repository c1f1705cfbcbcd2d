using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.module.snmp.parser;

namespace dradaria.agent.module.snmp
{
    /// <summary>
    /// One scan detail of a monitoring task: the recipe that turns SNMP values into the reported
    /// value, its unit type, the regular expressions that pick a part of a text value and the
    /// mapping of values to labels.
    /// </summary>
    public class SnmpScanDetail
    {
        static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(SnmpScanDetail)), null, null);

        private MappingTable mappingTable;
        private SortedList regexList = new SortedList();

        public string Recipe { get; set; }
        public string ScanDetailName { get; set; }
        public string UnitType { get; set; }

        public void addMapping(string configKey, string configValue)
        {
            if (mappingTable == null)
                mappingTable = new MappingTable();
            mappingTable.addMapping(configKey, configValue);
        }

        public void addRegex(string configKey, string pattern)
        {
            regexList[configKey] = pattern;
        }

        /// <summary>
        /// Evaluates a recipe whose variables are already replaced by their values: the regular
        /// expressions in key order pick the first group (or the whole match) of the text, an
        /// arithmetic sentence (+ - * / and brackets) is computed, rounded for integer unit types,
        /// and a mapping, when there is one, turns the result into its label (customMapping).
        /// </summary>
        public string processRecipe(string recipe, string unitType, out bool customMapping)
        {
            string value = recipe == null ? null : recipe.Trim();
            foreach (DictionaryEntry regex in regexList)
            {
                Match m = Regex.Match(value ?? "", (string)regex.Value);
                if (m.Success)
                {
                    value = m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
                    break;
                }
            }
            decimal number;
            bool text = "STRING".Equals(unitType, StringComparison.OrdinalIgnoreCase);
            if (value != null && !text && Regex.IsMatch(value, @"^[\d\s.+\-*/()]+$") && Regex.IsMatch(value, @"\d[\s)]*[+\-*/]") && TryCompute(value, out number))
            {
                if (unitType != null && Regex.IsMatch(unitType, "^(PERCENT|U?INT\\d*|COUNTER\\d*|TIMETICKS)$"))
                    number = Math.Round(number, MidpointRounding.AwayFromZero);
                value = number.ToString(CultureInfo.InvariantCulture);
                if (value.Contains("."))
                    value = value.TrimEnd('0').TrimEnd('.');
            }
            customMapping = mappingTable != null;
            if (customMapping)
                value = mappingTable.getMappedValue(value);
            if (Logger.IsDebugEnabled)
                Logger.DebugFormat("processRecipe [{0}] type [{1}] gives [{2}]", recipe, unitType, value);
            return value;
        }

        private static bool TryCompute(string sentence, out decimal result)
        {
            int pos = 0;
            try
            {
                result = Sum(Regex.Replace(sentence, @"\s+", ""), ref pos);
                return pos == Regex.Replace(sentence, @"\s+", "").Length;
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("Cannot compute [{0}]: {1}", sentence, e.Message);
                result = 0;
                return false;
            }
        }

        private static decimal Sum(string s, ref int pos)
        {
            decimal v = Product(s, ref pos);
            while (pos < s.Length && (s[pos] == '+' || s[pos] == '-'))
                v = s[pos++] == '+' ? v + Product(s, ref pos) : v - Product(s, ref pos);
            return v;
        }

        private static decimal Product(string s, ref int pos)
        {
            decimal v = Factor(s, ref pos);
            while (pos < s.Length && (s[pos] == '*' || s[pos] == '/'))
                v = s[pos++] == '*' ? v * Factor(s, ref pos) : v / Factor(s, ref pos);
            return v;
        }

        private static decimal Factor(string s, ref int pos)
        {
            if (s[pos] == '-') { pos++; return -Factor(s, ref pos); }
            if (s[pos] == '(')
            {
                pos++;
                decimal v = Sum(s, ref pos);
                if (s[pos++] != ')') throw new FormatException("')' expected");
                return v;
            }
            int start = pos;
            while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.')) pos++;
            return decimal.Parse(s.Substring(start, pos - start), CultureInfo.InvariantCulture);
        }

        public void print()
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug(ScanDetailName + ": " + Recipe + ", " + UnitType + ", regex count " + regexList.Count);
            if (mappingTable != null)
                mappingTable.print();
        }
    }
}
