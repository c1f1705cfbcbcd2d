/*
 * Carries named input parameters, an output file path and a type string; InputParams starts as an
 * empty dictionary.
 */
using System.Collections.Generic;

namespace TelriLin.Contracts.ExtProcess
{
    public class ExtProcessInput
    {
        public Dictionary<string, object> InputParams { get; set; } = new Dictionary<string, object>();
        public string OutputFile { get; set; }
        public string Type { get; set; }
    }
}
