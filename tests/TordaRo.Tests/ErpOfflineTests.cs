/*
 * Covers the ERP reading that needs no database server. NrbfReader is fed a BinaryFormatter
 * payload built from the serializable classes at the end of the file, and the test walks the
 * returned objects by field name, resolving references through the same dictionary. The two Replay
 * tests use Snapshot to write JSON files into a fresh temp folder, replay one reference month from
 * it, and check the code, source, totals and notes given to each document. Each deletes its folder
 * in a finally block. The helper class at the end builds payloads: Serialize gives the raw graph,
 * and Image gives the GZip-compressed form as a hex literal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using TordaRo.Erp;
using TordaRo.Erp.Dioscourides;
using TordaRo.Erp.Pylon;
using TordaRo.Erp.Selvitor;
using Xunit;

namespace TordaRo.Tests
{
    /// <summary>The parts of the ERP reading that need no server: the stored Selvitor invoice and the JSON snapshots.</summary>
    public class ErpOfflineTests
    {
        [Fact]
        public void NrbfReaderReadsAnInvoiceSerializedByBinaryFormatter()
        {
            // One flag is set and a nested object is attached, so the reader has to return
            // primitives, strings and a referenced object.
            var invoice = new PrintedInvoice
            {
                TargetYearMonth = "2026 / 5", Name = "Ε.Ο.Π.Υ.Υ.", afm = "997478553", ForVaccines = true,
                Total = 1234.56m, Issued = new DateTime(2026, 6, 3, 10, 30, 0),
                b2GDetails = new B2gDetails { organizationalUnitName = "Περιφερειακή Δ/νση" },
            };
            // Five items, with one name given twice; the list checks below depend on this.
            foreach (string name in new[] { "ΕΜΒΟΛΙΟ Α", "ΕΜΒΟΛΙΟ Β", "ΕΜΒΟΛΙΟ Α", "ΣΥΡΙΓΓΑ", "ΓΑΖΕΣ" })
            {
                invoice.productList.Add(new PrintedItem { _itemName = name, _price = 1.5m });
            }
            // The bundle puts a byte array next to the invoice, which is read back later through
            // its Logo field.
            byte[] payload = SelvitorImages.Serialize(new InvoiceBundle { Printer = "POS-1", Invoice = invoice, Logo = new byte[] { 1, 2, 3 } });

            // Read returns a dictionary keyed by int. Every value that may be a reference goes
            // back through Resolve with this same dictionary.
            Dictionary<int, object> objects = NrbfReader.Read(payload);
            // Finds the object by one of its field names, so the test need not know its key.
            NrbfObject read = NrbfReader.FindWithField(objects, "TargetYearMonth");
            // TargetYearMonth is an auto-property, yet it is found under its plain name.
            Assert.Equal("2026 / 5", read.Fields["TargetYearMonth"]);
            // The string is resolved through the dictionary, while the bool, decimal and DateTime
            // fields below come back directly.
            Assert.Equal("997478553", NrbfReader.Resolve(objects, read.Fields["afm"]));
            Assert.Equal(true, read.Fields["ForVaccines"]);
            // ForEtyap was never set and still reads as its default, false.
            Assert.Equal(false, read.Fields["ForEtyap"]);
            Assert.Equal(1234.56m, read.Fields["Total"]);
            Assert.Equal(new DateTime(2026, 6, 3, 10, 30, 0), read.Fields["Issued"]);
            // A nested class field resolves to its own NrbfObject, whose string field is then
            // resolved in turn.
            var unit = (NrbfObject)NrbfReader.Resolve(objects, read.Fields["b2GDetails"]);
            Assert.Equal("Περιφερειακή Δ/νση", NrbfReader.Resolve(objects, unit.Fields["organizationalUnitName"]));

            // List<T>: its _items array has room for 8, the last three null; a repeated name is a reference.
            var list = (NrbfObject)NrbfReader.Resolve(objects, read.Fields["productList"]);
            // Five adds grow the list's array from 4 slots to 8, which is why the array is longer
            // than the list.
            var items = (object[])NrbfReader.Resolve(objects, list.Fields["_items"]);
            Assert.Equal(8, items.Length);
            // A null slot resolves to null, so the selector maps it to a null name.
            Assert.Equal(new[] { "ΕΜΒΟΛΙΟ Α", "ΕΜΒΟΛΙΟ Β", "ΕΜΒΟΛΙΟ Α", "ΣΥΡΙΓΓΑ", "ΓΑΖΕΣ", null, null, null },
                items.Select(i => (NrbfObject)NrbfReader.Resolve(objects, i))
                    .Select(i => i == null ? null : (string)NrbfReader.Resolve(objects, i.Fields["_itemName"])));

            // Single also checks that only one object has a Printer field.
            var bundle = (NrbfObject)objects.Values.OfType<NrbfObject>().Single(o => o.Fields.ContainsKey("Printer"));
            // A byte[] comes back as an object array of boxed bytes.
            Assert.Equal(new object[] { (byte)1, (byte)2, (byte)3 }, (object[])NrbfReader.Resolve(objects, bundle.Fields["Logo"]));

            // Half the payload is not a complete stream, and Read throws InvalidDataException
            // instead of returning what it got.
            Assert.Throws<InvalidDataException>(() => NrbfReader.Read(payload.Take(payload.Length / 2).ToArray()));
        }

        [Fact]
        public void PylonReplayClassifiesASnapshotFolder()
        {
            // Fund code 38 belongs to trader t1 and 60 to t2. d1 has no clearance link and one
            // line, and d2 links to fund 60. d3 and d4 link to fund 38 with different HEKMESTYPE
            // values: d3 for the requested month, d4 for an earlier one.
            string folder = Snapshot(new Dictionary<string, string>
            {
                ["funds"] = "[{'HEID':'f1','HECODE':'38','HENAME':'ΕΟΠΥΥ','HESHORTNAME':'ΕΟΠΥΥ','HETRDRID':'t1'},"
                    + "{'HEID':'f2','HECODE':'60','HENAME':'ΗΔΙΚΑ','HESHORTNAME':'ΗΔΙΚΑ','HETRDRID':'t2'}]",
                ["prescription_types"] = "[]",
                ["documents"] = "[" + PylonDoc("d1", "ΤΠΥ-000201", "2026-06-02", "t1", 40) + "," + PylonDoc("d2", "ΤΠΥ-000202", "2026-06-03", "t2", 25)
                    + "," + PylonDoc("d3", "ΤΠΥ-000203", "2026-06-04", "t1", 60) + "," + PylonDoc("d4", "ΤΠΥ-000204", "2026-06-05", "t1", 70) + "]",
                ["clearance_links"] = "[{'HEDENTID':'d2','FUND':'60','HEREFYEAR':2026,'HEREFMONTH':5,'HEKIND':1},"
                    + "{'HEDENTID':'d3','FUND':'38','HEREFYEAR':2026,'HEREFMONTH':5,'HEKMESTYPE':2,'HEKIND':1},"
                    + "{'HEDENTID':'d4','FUND':'38','HEREFYEAR':2026,'HEREFMONTH':3,'HEKMESTYPE':1,'HEKIND':1}]",
                ["lines"] = "[{'HEDENTID':'d1','HEITEMDESCRIPTION':'ΔΙΑΚΙΝΗΣΗ ΦΥΚ ΜΑΪΟΥ 2026'}]",
            });
            // The folder is removed even when an assert fails.
            try
            {
                using (TestData.UseDataFolder())
                {
                    // Replay classifies the documents read from the folder for the given month.
                    ErpMonthResult result = PylonProvider.Replay(folder, new ReferenceMonth(2026, 5));

                    // Document codes come back with the dash turned into a space and the leading
                    // zeros dropped.
                    Assert.Equal(new[] { "ΤΠΥ 201", "ΤΠΥ 202", "ΤΠΥ 203", "ΤΠΥ 204" }, result.Documents.Select(d => d.Number));
                    ErpDocument moving = result.Documents[0], screening = result.Documents[1], europe = result.Documents[2], late = result.Documents[3];
                    // d1, which has no fund clearance, gets code 99 from a built-in rule, is
                    // included, and carries a note saying so.
                    Assert.Equal(("99", CodeSource.BuiltInRule, true), (moving.SuggestedCode, moving.SuggestedCodeSource, moving.IncludeByDefault));
                    Assert.Contains(moving.Notes, n => n.StartsWith("Δεν ανήκει σε εκκαθάριση ταμείου του PYLON"));
                    // d2, cleared through fund 60, is marked not declared and carries only the
                    // FundCodes.HdikaNotDeclared note.
                    Assert.True(screening.NotDeclared);
                    Assert.Equal(new[] { FundCodes.HdikaNotDeclared }, screening.Notes);
                    // d3 gets 92 from the ERP category and keeps its total of 60.
                    Assert.Equal(("92", CodeSource.ErpCategory, 60m), (europe.SuggestedCode, europe.SuggestedCodeSource, europe.Total));
                    // d4's link is for an earlier month, so it gets code 96 with a single note
                    // naming that month.
                    Assert.Equal("96", late.SuggestedCode);
                    Assert.StartsWith("Συγκεντρωτικό ή καθυστερημένο τιμολόγιο (αφορά Μάρτιος 2026", Assert.Single(late.Notes));
                    Assert.Empty(result.Messages);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DioscouridesReplayClassifiesASnapshotFolder()
        {
            // Header 1 is a TAN document for customer P100 worth 64, and headers 2 and 3 are TPY
            // documents for TSMEDE, a customer listed with an IDIKA_ASF_TAM_CODE. Each header's
            // line splits its total into AXIA and AXI_FPA, for example 60.38 + 3.62 = 64.00. All
            // the edapy rows belong to P100: two fall within the requested month and one before
            // it.
            string folder = Snapshot(new Dictionary<string, string>
            {
                ["types"] = "[{'KPP_TYP_PAR':'TPY','PER_TYP_PAR':'ΤΙΜΟΛΟΓΙΟ ΠΑΡΟΧΗΣ ΥΠΗΡΕΣΙΩΝ','FL_CANCEL':'0'},"
                    + "{'KPP_TYP_PAR':'TAN','PER_TYP_PAR':'ΤΙΜΟΛΟΓΙΟ ΑΝΑΛΩΣΙΜΩΝ','FL_CANCEL':'0'}]",
                ["customers_afm"] = "[{'KPP_KOD_ETA':'001','PEL_PRO_CODE':'P100','EPONYM':'ΕΟΠΥΥ ΔΑΠΥ ΣΜΥΡΝΗΣ','AFM':'997478553'}]",
                ["customers_idika"] = "[{'KPP_KOD_ETA':'001','PEL_PRO_CODE':'TSMEDE','EPONYM':'Τ.Σ.Μ.Ε.Δ.Ε.','AFM':'090000000','IDIKA_ASF_TAM_CODE':'41'}]",
                ["eopyy_types"] = "[]",
                ["headers"] = "[{'RN_DP_PAR_HEAD':1,'HME_PAR':'2026-06-03','KPP_TYP_PAR':'TAN','PAR_NBR':'Α 301','KPP_KOD_ETA':'001','PEL_PRO_CODE':'P100','SYN_AXIA':64.00,'FL_STATUS':'1'},"
                    + "{'RN_DP_PAR_HEAD':2,'HME_PAR':'2026-06-04','KPP_TYP_PAR':'TPY','PAR_NBR':'Α 302','KPP_KOD_ETA':'001','PEL_PRO_CODE':'TSMEDE','SYN_AXIA':210.00,'FL_STATUS':'1'},"
                    + "{'RN_DP_PAR_HEAD':3,'HME_PAR':'2026-06-05','KPP_TYP_PAR':'TPY','PAR_NBR':'Α 303','KPP_KOD_ETA':'001','PEL_PRO_CODE':'TSMEDE','SYN_AXIA':90.00,'FL_STATUS':'1'}]",
                ["lines"] = "[{'RN_DP_PAR_HEAD':1,'RN_DP_PAR_LINES':1,'EID_PERIGR':'ΕΙΔΗ ΜΑΙΟΣ 2026','AXIA':60.38,'AXI_FPA':3.62},"
                    + "{'RN_DP_PAR_HEAD':2,'RN_DP_PAR_LINES':1,'EID_PERIGR':'ΣΥΝΤΑΓΕΣ ΜΑΙΟΥ 2026','AXIA':198.11,'AXI_FPA':11.89},"
                    + "{'RN_DP_PAR_HEAD':3,'RN_DP_PAR_LINES':1,'EID_PERIGR':'ΣΥΝΤΑΓΕΣ ΜΗΝΑΣ: 202605','AXIA':84.91,'AXI_FPA':5.09}]",
                ["edapy"] = "[{'ASF_TAM':'P100','HME_EKTEL':'2026-05-12','EDAPY_CODE':'1','DESCR':'ΤΑΙΝΙΕΣ ΜΕΤΡΗΣΗΣ ΣΑΚΧΑΡΟΥ'},"
                    + "{'ASF_TAM':'P100','HME_EKTEL':'2026-05-20','EDAPY_CODE':'2','DESCR':'ΣΚΑΡΦΙΣΤΗΡΕΣ'},"
                    + "{'ASF_TAM':'P100','HME_EKTEL':'2026-04-20','EDAPY_CODE':'3','DESCR':'ΓΑΛΑ ΣΕ ΣΚΟΝΗ'}]",
            });
            try
            {
                using (TestData.UseDataFolder())
                {
                    ErpMonthResult result = DioscouridesProvider.Replay(folder, new ReferenceMonth(2026, 5));

                    Assert.Equal(new[] { "Α 301", "Α 302", "Α 303" }, result.Documents.Select(d => d.Number));
                    ErpDocument supplies = result.Documents[0], idika = result.Documents[1];
                    // Total is the header's SYN_AXIA and Net is the line's AXIA.
                    Assert.Equal(("71", 64m, 60.38m, true), (supplies.SuggestedCode, supplies.Total, supplies.Net, supplies.IncludeByDefault));
                    // Only the two edapy rows dated inside the month are listed; the earlier one
                    // is left out.
                    Assert.Equal(new[] { "Κατηγορία από τις συνταγές eΔΑΠΥ του μήνα για τον πελάτη P100: ΤΑΙΝΙΕΣ ΜΕΤΡΗΣΗΣ ΣΑΚΧΑΡΟΥ, ΣΚΑΡΦΙΣΤΗΡΕΣ." }, supplies.Notes);
                    // The TSMEDE document gets 27 from a built-in rule.
                    Assert.Equal(("27", CodeSource.BuiltInRule), (idika.SuggestedCode, idika.SuggestedCodeSource));
                    // PeriodTo is the last day of the month named in the line text.
                    Assert.Equal(new DateTime(2026, 5, 31), idika.PeriodTo);
                    // «ΜΗΝΑΣ: 202605» in the text is the month, with no note.
                    Assert.Empty(result.Documents[2].Notes);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Builds one document as single-quoted JSON. The total is written in the invariant
        /// culture, so its decimal separator is a point whatever the machine's culture.
        /// </summary>
        private static string PylonDoc(string id, string code, string date, string trader, decimal total)
        {
            return "{'HEID':'" + id + "','HEDOCCODE':'" + code + "','HEOFFICIALDATE':'" + date + "','SERIESNAME':'ΤΙΜΟΛΟΓΙΟ','TRADER':'" + trader
                + "','HESTATUS':0,'HEBTOTALVAL':" + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>A snapshot folder with one JSON file per name (single quotes stand for double ones).</summary>
        private static string Snapshot(Dictionary<string, string> files)
        {
            // A GUID in "N" form gives each call its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "tordaro-snapshot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                // Single quotes become double ones before writing, so a value cannot hold a
                // literal apostrophe. UTF-8 keeps the Greek text intact.
                File.WriteAllText(Path.Combine(folder, file.Key + ".json"), file.Value.Replace('\'', '"'), Encoding.UTF8);
            }
            return folder;
        }
    }

    // The shape of Selvitor's stored invoice, as the provider reads it (field names only).
    [Serializable]
    internal sealed class InvoiceBundle
    {
        public string Printer;
        public PrintedInvoice Invoice;
        /// <summary>
        /// Read back as an object array of bytes.
        /// </summary>
        public byte[] Logo;
    }

    [Serializable]
    internal sealed class PrintedInvoice
    {
        public string TargetYearMonth { get; set; }
        public string Name { get; set; }
        public string afm;
        /// <summary>
        /// Created with the object so items can be added. BinaryFormatter stores it as a
        /// List&lt;T&gt; with its _items array.
        /// </summary>
        public List<PrintedItem> productList = new List<PrintedItem>();
        public B2gDetails b2GDetails;
#pragma warning disable CS0649 // read back through NrbfReader
        /// <summary>
        /// Only ForVaccines is set by the tests; the rest serialize with their default, false.
        /// </summary>
        public bool ForEUMembers, ForEtyap, ForVaccines, ForLimeniko, ForHeparins, ForEnoplesDynameis;
#pragma warning restore CS0649
        public decimal Total;
        public DateTime Issued;
    }

    [Serializable]
    internal sealed class PrintedItem
    {
        public string _itemName;
        public decimal _price;
    }

    [Serializable]
    internal sealed class B2gDetails
    {
        public string organizationalUnitName;
    }

    internal static class SelvitorImages
    {
        /// <summary>
        /// Returns uncompressed BinaryFormatter bytes, the form NrbfReader.Read takes in the test
        /// above.
        /// </summary>
        public static byte[] Serialize(object graph)
        {
            using (var stream = new MemoryStream())
            {
                // BinaryFormatter needs [Serializable] on every type in the graph, so each class
                // here carries it.
                new BinaryFormatter().Serialize(stream, graph);
                return stream.ToArray();
            }
        }

        /// <summary>The stored form: a GZip'd BinaryFormatter graph, as a T-SQL 0x… literal.</summary>
        public static string Image(string targetYearMonth, string name, string afm, params string[] items)
        {
            // Items get only a name; price and flags stay at their defaults.
            var invoice = new PrintedInvoice { TargetYearMonth = targetYearMonth, Name = name, afm = afm };
            invoice.productList.AddRange(items.Select(i => new PrintedItem { _itemName = i }));
            using (var zipped = new MemoryStream())
            {
                // The inner using closes the GZip stream before ToArray, so the compressed data is
                // complete. MemoryStream.ToArray still works after the stream is closed.
                using (var gzip = new GZipStream(zipped, CompressionMode.Compress))
                {
                    byte[] raw = Serialize(new InvoiceBundle { Printer = "POS-1", Invoice = invoice });
                    gzip.Write(raw, 0, raw.Length);
                }
                // BitConverter writes the bytes as hex pairs joined by dashes, and removing the
                // dashes leaves one hex run after 0x.
                return "0x" + BitConverter.ToString(zipped.ToArray()).Replace("-", "");
            }
        }
    }
}
