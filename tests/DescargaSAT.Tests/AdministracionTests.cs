/*
 * Drives the administration screen of Form1 through its controls on the shared UI thread, against
 * the invoices the Erp fixture stores. OnScreen opens a new Form1, clicks the administration icon
 * and hands the form to the test. Ui.Answer wraps each change that can raise a message box, so the
 * box is closed and its text collected. SearchIssuedFromMarch narrows the fixture's invoices to
 * the two March AAAA ones, which the grid, label and Excel tests then check. WithTheDatabaseDown
 * puts a wrong password in the connection chain around one step and restores the fixture password
 * afterwards, because every class in the collection shares that chain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DescargaSAT.Views;
using MiniExcelLibs;
using Xunit;

namespace DescargaSAT.Tests
{
    /// <summary>The admin screen as Form1 builds it, driven through its controls.</summary>
    [Collection("Erp")]
    public class AdministracionTests
    {
        /// <summary>
        /// The shared fixture of the Erp collection; here it is used only to swap the password in
        /// the connection chain.
        /// </summary>
        private readonly ErpFixture erp;

        public AdministracionTests(ErpFixture erp)
        {
            this.erp = erp;
        }

        /// <summary>Runs the step while the database refuses the login; returns the messages it shows.</summary>
        private List<string> WithTheDatabaseDown(Action step)
        {
            // Re-encodes the launcher chain with a wrong password, so the next query the step
            // triggers fails at login.
            erp.Connect("equivocada");
            try
            {
                return Ui.Answer(DialogResult.OK, step);
            }
            finally
            {
                // Restored in finally so later tests, which share the fixture, connect again even
                // when the step throws.
                erp.Connect(ErpFixture.Password);
            }
        }

        private static void OnScreen(Action<Form1> steps)
        {
            Ui.Run(() =>
            {
                using (var form = new Form1())
                {
                    form.Show();
                    // The grid and filters appear only after the administration icon is clicked,
                    // so every test starts from that screen.
                    Ui.Click(Ui.Find<PictureBox>(form, "pictureBoxAdministracion"));
                    steps(form);
                }
            });
        }

        private static DataGridViewRow Row(Form1 form, string folio)
        {
            // Single throws when the folio is missing or repeated, so the test fails instead of
            // picking a wrong row.
            return Ui.Find<DataGridView>(form, "dataGridViewXmlsSat").Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["FolioFiscal"].Value == folio);
        }

        private static void SearchIssuedFromMarch(Form1 form)
        {
            // Each selection can start a search that shows a message box; answering OK keeps the
            // UI thread from blocking.
            Ui.Answer(DialogResult.OK, () =>
            {
                // With index 1 the grid shows the AAAA invoices; with index 2 (used further down)
                // it shows none.
                Ui.Find<ComboBox>(form, "comboEmpresasRfc").SelectedIndex = 1;
                Ui.Find<ComboBox>(form, "comboBoxEmitidasRecibidas").SelectedIndex = 1;
                // A start of 1 March 2024 drops AAAA3333 from January 2023. That leaves AAAA1111
                // ($1,000, Vigente, Ingreso) and AAAA2222 ($500, Cancelado, Egreso).
                Ui.Find<DateTimePicker>(form, "dateTimePickerFechaInicial").Value = new DateTime(2024, 3, 1);
            });
        }

        [Fact]
        public void TheSearchFillsTheGridAndTheTotals()
        {
            OnScreen(form =>
            {
                // Picking a direction before any company gives only the prompt to choose one.
                List<string> messages = Ui.Answer(DialogResult.OK, () => Ui.Find<ComboBox>(form, "comboBoxEmitidasRecibidas").SelectedIndex = 1);
                Assert.Equal(new[] { "Selecciona una empresa" }, messages);

                SearchIssuedFromMarch(form);
                var grid = Ui.Find<DataGridView>(form, "dataGridViewXmlsSat");
                Assert.Equal(2, grid.Rows.Count);
                // The labels trace the two rows: 1,000 + 500 = 1,500 in total. The $500 row counts
                // as both cancelled and egreso, and the $1,000 row as vigente.
                Assert.Equal("Total de XML 2\n$1,500.00", Ui.Find<Label>(form, "labelTotalXml").Text);
                Assert.Equal("XML Canceladas 1\n$500.00", Ui.Find<Label>(form, "labelXmlCanceladas").Text);
                Assert.Equal("XML Vigentes 1\n$1,000.00", Ui.Find<Label>(form, "labelXMLVigentes").Text);
                Assert.Equal("XML Egresos 1\n$500.00", Ui.Find<Label>(form, "labelXMLEgresos").Text);

                // Index 1 of the state filter leaves only AAAA2222, the cancelled invoice.
                Ui.Answer(DialogResult.OK, () => Ui.Find<ComboBox>(form, "comboBoxEdoComprobante").SelectedIndex = 1);
                Assert.Equal("AAAA2222-0000-0000-0000-000000000002", grid.Rows.Cast<DataGridViewRow>().Single().Cells["FolioFiscal"].Value);

                Ui.Answer(DialogResult.OK, () => Ui.Find<ComboBox>(form, "comboEmpresasRfc").SelectedIndex = 2);
                // The second company has no stored invoices, so the grid empties and the totals
                // fall to zero.
                Assert.Equal(0, grid.Rows.Count);
                Assert.Equal("Total de XML 0\n$0.00", Ui.Find<Label>(form, "labelTotalXml").Text);

                // Changing the company runs the search again; with the login refused, exactly one
                // message appears, carrying the server's login error.
                messages = WithTheDatabaseDown(() => Ui.Find<ComboBox>(form, "comboEmpresasRfc").SelectedIndex = 1);
                Assert.Contains("Login failed", Assert.Single(messages));
            });
        }

        [Fact]
        public void AFolioPrefixOverridesTheOtherFilters()
        {
            OnScreen(form =>
            {
                SearchIssuedFromMarch(form);

                // The BBBB invoices are 'Recibidas', yet they appear while 'Emitidas' is selected,
                // so the folio prefix search does not keep to the direction filter.
                Ui.Answer(DialogResult.OK, () => Ui.Find<TextBox>(form, "textBoxUUID").Text = "BBBB");

                var folios = Ui.Find<DataGridView>(form, "dataGridViewXmlsSat").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["FolioFiscal"].Value);
                // The grid's order is not part of the check, so the folios are sorted before
                // comparing.
                Assert.Equal(new[] { "BBBB1111-0000-0000-0000-000000000001", "BBBB2222-0000-0000-0000-000000000002" }, folios.OrderBy(f => f));

                // Each text change reruns the query, so a refused login shows up as a single
                // message.
                List<string> messages = WithTheDatabaseDown(() => Ui.Find<TextBox>(form, "textBoxUUID").Text = "BBBB1");
                Assert.Contains("Login failed", Assert.Single(messages));
            });
        }

        [Fact]
        public void SelectingARowShowsItsDetailAndAnErrorXmlRowIsRed()
        {
            OnScreen(form =>
            {
                // Searching 'BBBB' before choosing a company or direction still loads both BBBB
                // rows.
                Ui.Answer(DialogResult.OK, () => Ui.Find<TextBox>(form, "textBoxUUID").Text = "BBBB");
                var grid = Ui.Find<DataGridView>(form, "dataGridViewXmlsSat");
                // BBBB2222 was stored with 'ErrorXml' in place of its XML, and its row is painted
                // red.
                Assert.Equal(Color.Red, Row(form, "BBBB2222-0000-0000-0000-000000000002").DefaultCellStyle.BackColor);

                // Clearing first makes the chosen row the only selected one, so the detail panes
                // follow it.
                Ui.Answer(DialogResult.OK, () => { grid.ClearSelection(); Row(form, "BBBB1111-0000-0000-0000-000000000001").Selected = true; });
                var conceptos = Ui.Find<DataGridView>(form, "dataGridViewConceptos");
                // The concept grid lists the two Concepto elements of the fixture CFDI; the blank
                // new-row line at the end is skipped.
                Assert.Equal(new[] { "P-01", "P-02" }, conceptos.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => (string)r.Cells["clave"].Value));
                // The unit value 400.00 from the XML is shown as '$ 400.00'.
                Assert.Equal("$ 400.00", conceptos.Rows[0].Cells["valorUnitario"].Value);
                // The XML tree puts the cfdi:Comprobante element as the second child of its root
                // node.
                Assert.Equal("<cfdi:Comprobante>", Ui.Find<TreeView>(form, "treeViewVerXml").Nodes[0].Nodes[1].Text);

                // Selecting the ErrorXml row shows a format error message.
                List<string> messages = Ui.Answer(DialogResult.OK, () => { grid.ClearSelection(); Row(form, "BBBB2222-0000-0000-0000-000000000002").Selected = true; });
                Assert.Equal(new[] { "Error en el formato del XML " }, messages);
            });
        }

        [Fact]
        public void DescargarXmlSavesTheRightClickedRowsXmlInDocuments()
        {
            // The download lands in the user's Personal folder, named after the folio with '.xml';
            // the test deletes it afterwards.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BBBB1111-0000-0000-0000-000000000001.xml");
            OnScreen(form =>
            {
                Ui.Answer(DialogResult.OK, () => Ui.Find<TextBox>(form, "textBoxUUID").Text = "BBBB1111");
                var grid = Ui.Find<DataGridView>(form, "dataGridViewXmlsSat");
                // Rectangle of column 1 in the first row; the click point sits 5 pixels inside it.
                Rectangle cell = grid.GetCellDisplayRectangle(1, 0, false);
                // OnMouseDown is protected, so reflection raises the right-button press on that
                // cell before the menu item is used, because the item acts on the right-clicked
                // row.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Right, 1, cell.X + 5, cell.Y + 5, 0) });

                // The menu belongs to column 1; PerformClick runs the item's handler without
                // showing the menu.
                List<string> messages = Ui.Answer(DialogResult.OK, () => grid.Columns[1].ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Descargar XML").PerformClick());

                Assert.Single(messages, m => m.StartsWith("El XML se ha descargado en "));
            });
            try
            {
                // The saved file must hold exactly the XML stored for BBBB1111.
                Assert.Equal(ErpFixture.Cfdi, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TheExcelIconExportsTheVisibleColumnsOfTheGrid()
        {
            List<string> messages = null;
            List<string> headers = null;
            OnScreen(form =>
            {
                SearchIssuedFromMarch(form);
                var grid = Ui.Find<DataGridView>(form, "dataGridViewXmlsSat");
                // Headers of the visible columns in display order, read while the form is alive,
                // are what the first Excel row must equal.
                headers = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText).ToList();

                // Yes answers the confirmation so the export goes ahead; the second message then
                // carries the saved file's path.
                messages = Ui.Answer(DialogResult.Yes, () => Ui.Click(Ui.Find<PictureBox>(form, "pictureBoxExportarXML")));
            });

            Assert.Equal("Deseas exportar 2 registros", messages[0]);
            // The path is whatever follows the fixed prefix of the saved-file message.
            string path = messages[1].Substring("El archivo de Excel se ha guardado en ".Length);
            try
            {
                // Each sheet row becomes a list of cell texts. MiniExcel.Query without a header
                // flag returns the header line as data, so two invoices give three rows.
                var rows = MiniExcel.Query(path).Cast<IDictionary<string, object>>().Select(r => r.Values.Select(v => v?.ToString()).ToList()).ToList();
                Assert.Equal(3, rows.Count);
                Assert.Equal(headers, rows[0]);
                Assert.Equal(new[] { "AAAA1111-0000-0000-0000-000000000001", "AAAA2222-0000-0000-0000-000000000002" }, rows.Skip(1).Select(r => r[0]).OrderBy(f => f));
                // One row must carry AAAA1111's receptor RFC and its total without the dollar
                // sign.
                Assert.Contains(rows, r => r.Contains("XAXX010101000") && r.Contains("1,000.00"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
