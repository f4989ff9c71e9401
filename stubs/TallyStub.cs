// Stand-in for Tally Prime's HTTP XML server (a host program that can't be had here; not a rebuild).
// It holds the open companies it is given, each with its ledgers and the vouchers imported into it, and
// answers the requests the connector sends: the exports of List of Companies, List of Ledgers and
// AllVchNumbersCollection, and the import of LEDGER masters and VOUCHERs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Stubs
{
    public class TallyStub
    {
        public class Company
        {
            public readonly Dictionary<string, XElement> Ledgers = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            public readonly List<XElement> Vouchers = new List<XElement>();
        }

        public readonly Dictionary<string, Company> Companies = new Dictionary<string, Company>();
        public readonly int Port;
        private int lastVchId = 0;

        public TallyStub(int port, IEnumerable<string> companies)
        {
            Port = port;
            foreach (var name in companies)
            {
                var company = new Company();
                SetLedger(company, "Cash", "Cash-in-Hand");
                SetLedger(company, "Profit & Loss A/c", "Primary");
                Companies[name] = company;
            }
        }

        public void Start() => Program.Listen($"http://localhost:{Port}/", (request, body) => (200, Answer(body)));

        // Creates the ledger, or alters its parent when it exists; true when it was created.
        private static bool SetLedger(Company company, string name, string parent)
        {
            if (company.Ledgers.TryGetValue(name, out var ledger))
            {
                ledger.SetElementValue("PARENT", parent);
                return false;
            }
            company.Ledgers[name] = new XElement("LEDGER", new XElement("NAME", name), new XElement("PARENT", parent), new XElement("GUID", Guid.NewGuid()));
            return true;
        }

        private string Answer(string request)
        {
            XDocument doc;
            try { doc = XDocument.Parse(request); }
            catch (XmlException ex) { return Response(0, 0, 0, 0, 1, new[] { ex.Message }); }

            Companies.TryGetValue(doc.Descendants("SVCURRENTCOMPANY").FirstOrDefault()?.Value ?? "", out var company);
            if (doc.Descendants("TALLYREQUEST").FirstOrDefault()?.Value == "Export")
            {
                string id = doc.Descendants("ID").FirstOrDefault()?.Value;
                var items = id == "List of Companies" ? Companies.Keys.Select(name => new XElement("COMPANY", new XElement("NAME", name)))
                    : id == "List of Ledgers" ? company?.Ledgers.Values ?? Enumerable.Empty<XElement>()
                    : id == "AllVchNumbersCollection" ? Companies.Values.SelectMany(c => c.Vouchers).Select(v => new XElement("VOUCHER", v.Element("VOUCHERNUMBER"), v.Element("REFERENCE")))
                    : Enumerable.Empty<XElement>();
                return new XElement("ENVELOPE", new XElement("BODY", new XElement("DATA", new XElement("COLLECTION", items)))).ToString();
            }

            company = company ?? Companies.Values.FirstOrDefault();
            if (company == null) return Response(0, 0, 0, 0, 1, new[] { "No company is open." });
            int created = 0, altered = 0, errors = 0, vchId = 0;
            var lineErrors = new List<string>();
            foreach (var message in doc.Descendants("TALLYMESSAGE"))
            {
                foreach (var ledger in message.Elements("LEDGER"))
                {
                    string name = (string)ledger.Attribute("NAME") ?? ledger.Descendants("NAME").First().Value;
                    if (SetLedger(company, name, (string)ledger.Element("PARENT") ?? "")) created++; else altered++;
                }
                foreach (var voucher in message.Elements("VOUCHER"))
                {
                    var entries = voucher.Descendants().Where(e => e.Name.LocalName.EndsWith("LEDGERENTRIES.LIST")).ToList();
                    string missing = entries.Select(e => (string)e.Element("LEDGERNAME") ?? "").FirstOrDefault(name => !company.Ledgers.ContainsKey(name));
                    decimal total = entries.Sum(e => decimal.Parse((string)e.Element("AMOUNT") ?? "0", CultureInfo.InvariantCulture));
                    string error = missing != null ? $"Ledger '{missing}' does not exist!"
                        : total != 0 ? $"Voucher totals do not match! Difference: {total}"
                        : null;
                    if (error != null)
                    {
                        errors++;
                        lineErrors.Add(error);
                        continue;
                    }
                    created++;
                    vchId = ++lastVchId;
                    company.Vouchers.Add(voucher);
                }
            }
            return Response(created, altered, vchId, errors, 0, lineErrors);
        }

        private static string Response(int created, int altered, int vchId, int errors, int exceptions, IEnumerable<string> lineErrors)
        {
            return new XElement("RESPONSE",
                lineErrors.Select(e => new XElement("LINEERROR", e)),
                new XElement("CREATED", created),
                new XElement("ALTERED", altered),
                new XElement("LASTVCHID", vchId),
                new XElement("ERRORS", errors),
                new XElement("EXCEPTIONS", exceptions)).ToString();
        }
    }
}
