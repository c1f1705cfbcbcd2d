using System.Collections.Generic;
using System.Xml.Linq;
using TelriLin.Contracts.Logging;

namespace FileCacheServiceAgent.Update
{
    public class UpdateXElementComparer : IEqualityComparer<XElement>
    {
        private readonly IMspLog _log;

        public UpdateXElementComparer(IMspLog log)
        {
            _log = log;
        }

        public bool Equals(XElement x, XElement y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                return false;

            // Two elements match when their Uuid child text is identical, whatever else differs,
            // or when neither has a Uuid child, and each match is logged.
            if (x.Element("Uuid")?.Value == y.Element("Uuid")?.Value)
            {
                _log.DebugFormat("Found Duplicates for UUID:{0}", x.Element("Uuid")?.Value);
                return true;
            }

            return false;
        }

        public int GetHashCode(XElement obj)
        {
            if (ReferenceEquals(obj, null))
                return 0;

            // Equal UUID text must give equal hashes, so this hashes that same text; elements with
            // no Uuid child all hash to 0.
            return ReferenceEquals(obj.Element("Uuid"), null) ? 0 : obj.Element("Uuid").Value.GetHashCode();
        }
    }
}
