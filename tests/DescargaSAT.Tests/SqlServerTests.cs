/*
 * Exercises SatXml's insert, lookups and delete, and AdministracionXml's filtered search, against
 * the fixture database. The insert tests each store a CCCC folio of their own, dated May 2024 and
 * so outside the March searches. Filters builds the dictionary AdministracionXml reads. By default
 * it covers the whole of March 2024, with no RFC, folio, state or effect filter.
 */
using System.Collections.Generic;
using System.Linq;
using DescargaSAT.BI;
using Xunit;

namespace DescargaSAT.Tests
{
    /// <summary>The SatXml table's statements, through the program's classes and the SQL Server stand-in.</summary>
    [Collection("Erp")]
    public class SqlServerTests
    {
        /// <summary>
        /// The unused parameter joins this class to the Erp fixture.
        /// </summary>
        public SqlServerTests(ErpFixture erp)
        {
        }

        /// <summary>
        /// Dates are dd/MM/yyyy strings; an empty value leaves that filter off.
        /// </summary>
        private static Dictionary<string, string> Filters(string direction, string rfc = "", string from = "01/03/2024", string to = "31/03/2024")
        {
            return new Dictionary<string, string>
            {
                { "empresa", "Comercializadora del Norte" }, { "facturasEmidasRecibidas", direction }, { "fechaInicial", from },
                { "fechaFinal", to }, { "rfcEmisorReceptor", rfc }, { "FolioFiscal", "" }, { "Estadocomprobante", "" }, { "EfectoComprobante", "" }
            };
        }

        [Fact]
        public void AnInvoiceIsStoredFoundComparedAndDeleted()
        {
            ErpFixture.Store("CCCC1111-0000-0000-0000-000000000001", "CNO010101AB1", "XAXX010101000", "2024-05-01T12:00:00", "$1,250.50", "Ingreso", "Vigente", "Emitidas", ErpFixture.Cfdi);
            var stored = new SatXml { FolioFiscal = "CCCC1111-0000-0000-0000-000000000001", EstadodelComprobante = "Vigente" };

            Assert.True(stored.FindByFolioFiscal());
            Assert.True(stored.FindByFolioFiscalAndXmlValid());
            // Here the lookup is false with the stored 'Vigente' and true with 'Cancelado', so it
            // reports a row whose state differs from the one given.
            Assert.False(stored.FindByFolioFiscalAndEstadodelComprobante());
            stored.EstadodelComprobante = "Cancelado";
            Assert.True(stored.FindByFolioFiscalAndEstadodelComprobante());

            // A folio prefix is enough for this read.
            SatXml read = new SatXml { FolioFiscal = "CCCC1" }.GetRecordSatXmlByFolioFical().Single();
            // The total comes back without the dollar sign. The ISO date comes back as dd/MM/yyyy
            // with a 12-hour time and 'p. m.'.
            Assert.Equal("1,250.50", read.Total);
            Assert.Equal("01/05/2024 12:00:00 p. m.", read.FechadeEmision);
            // Empresa holds the company code that Store passes to InsertSatXml.
            Assert.Equal("01", read.Empresa);
            Assert.Equal(ErpFixture.Cfdi, read.Xml);

            stored.DeleteByFolioFiscal();
            Assert.False(stored.FindByFolioFiscal());
        }

        [Fact]
        public void AnErrorXmlRowIsDeletedWhenItIsLookedUp()
        {
            ErpFixture.Store("CCCC2222-0000-0000-0000-000000000002", "CNO010101AB1", "XAXX010101000", "2024-05-02T12:00:00", "$10.00", "Ingreso", "Vigente", "Emitidas", "ErrorXml");
            var stored = new SatXml { FolioFiscal = "CCCC2222-0000-0000-0000-000000000002" };

            // An ErrorXml row does not count as a valid XML, and this lookup removes it, so
            // FindByFolioFiscal then finds nothing.
            Assert.False(stored.FindByFolioFiscalAndXmlValid());
            Assert.False(stored.FindByFolioFiscal());
        }

        [Fact]
        public void TheSearchKeepsToTheDirectionAndTheWholeDaysOfTheRange()
        {
            // The range 1–20 March still includes AAAA2222, issued at 23:10 on the 20th, so the
            // end date covers the whole day; AAAA3333 from 2023 is left out.
            var search = new AdministracionXml(Filters("Emitidas", to: "20/03/2024"), null);

            List<SatXml> found = search.GetRecordsXmlByParams("CNO010101AB1");

            Assert.Equal(new[] { "AAAA1111-0000-0000-0000-000000000001", "AAAA2222-0000-0000-0000-000000000002" }, found.Select(x => x.FolioFiscal).OrderBy(x => x));
            // 1,000 + 500 = 1,500 in total, one cancelled invoice, and 1,000 for the vigente ones.
            Assert.Equal(1500, search.sumTotalXML);
            Assert.Equal(1, search.countXmlCanceladas);
            Assert.Equal(1000, search.sumTotalVigentesXML);

            // CountAndSumXML also works on a list given directly; one $1,000 Vigente Ingreso gives
            // an ingresos sum of 1000.
            search.CountAndSumXML(new List<SatXml> { new SatXml { Total = "$1,000.00", EfectodelComprobante = "Ingreso", EstadodelComprobante = "Vigente" } });
            Assert.Equal(1000, search.sumTotalIngresosXML);
        }

        [Theory]
        [InlineData("Emitidas", "MOSA", "AAAA2222-0000-0000-0000-000000000002")]
        [InlineData("Recibidas", "PROV9", "BBBB1111-0000-0000-0000-000000000001")]
        public void TheRfcFilterSearchesTheOtherPartyOfTheDirection(string direction, string rfc, string folio)
        {
            // For Emitidas the RFC prefix is matched against the receptor (MOSA…); for Recibidas
            // it is matched against the emisor (PROV9…).
            List<SatXml> found = new AdministracionXml(Filters(direction, rfc), null).GetRecordsXmlByParams("CNO010101AB1");

            Assert.Equal(folio, found.Single().FolioFiscal);
        }
    }
}
