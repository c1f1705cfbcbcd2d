// Stand-in for Org.Snmp.Snmp_pp.Oid of SNMP++.NET (a Windows-only C++/CLI library): the only
// member of it that the snmp module uses, an OID built from and turned back into text.
namespace Org.Snmp.Snmp_pp
{
	public class Oid
	{
		private readonly string _text;

		public Oid(string text) { _text = text.TrimStart('.'); }

		public override string ToString() { return _text; }

		public static explicit operator string(Oid oid) { return oid == null ? null : oid._text; }
	}
}
