/*
 * Queries stored SAT invoice records, tallies their totals, exports a grid to Excel and writes
 * invoices back to the store. A caller builds AdministracionXml with a filter dictionary and a
 * progress bar. GetRecordsXmlByParams either looks up one folio fiscal or builds a parameterized
 * SELECT from the filters. It runs that SELECT through GetRowsByQuery and refreshes the public
 * count and sum fields through CountAndSumXML. SynXmlToLantero takes the company from the same
 * dictionary and inserts each SatXml while advancing the shared progress bar, and ConceptoSatXml
 * is a separate holder of string properties.
 */
using DescargaSAT.BI;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Excel = Microsoft.Office.Interop.Excel;


namespace DescargaSAT.BI
{
    /// <summary>
    /// Keeps the filter dictionary and progress bar given at construction, plus the tallies from
    /// the most recent CountAndSumXML call, which overwrites them rather than adding to them.
    /// </summary>
    class AdministracionXml
    {
        /// <summary>
        /// Values are read with the indexer, which throws KeyNotFoundException for an absent key,
        /// so the dictionary must hold every key read below even when its value is empty.
        /// </summary>
        Dictionary<string, string> dictionaryParams;
        ProgressBar progressBarSAT;
        /// <summary>
        /// Money sums are doubles parsed from each record's Total text.
        /// </summary>
        public double sumTotalXML = 0;
        public double sumTotalVigentesXML = 0;
        public double sumTotalIngresosXML = 0;
        public double sumTotalEgresosXML = 0;
        public double sumTotalCanceladasXML = 0;
        /// <summary>
        /// Counts match the sums below them and come from the same list in the same call.
        /// </summary>
        public int countXmlCanceladas = 0;
        public int countXmlVigentes = 0;
        public int countXmlIngresos = 0;
        public int countXmlEgresos = 0;
        public AdministracionXml(Dictionary<string, string> dParams, ProgressBar progressB)
        {
            dictionaryParams = dParams;
            progressBarSAT = progressB;
        }

        public List<SatXml> GetRecordsXmlByParams(string RfcEmpresa)
        {
            List<SatXml> lSatXml;

            // A non-blank folio fiscal overrides every other filter: no other key is read and the
            // count and sum fields keep their earlier values.
            if (!string.IsNullOrWhiteSpace(dictionaryParams["FolioFiscal"]))
            {
                lSatXml = GetRecordByFolioFiscal(dictionaryParams["FolioFiscal"]);
            }
            else
            {
                List<SqlParameter> parameters = new List<SqlParameter>();
                // Each filter is appended as an AND clause whose value travels as a SqlParameter,
                // so dictionary text is never spliced into the SQL string.
                string query = "SELECT * FROM satxml WHERE EmitidasRecibidas=@emitidasRecibidas";
                // The ?? turns a null value into an empty string, which then only matches rows
                // whose EmitidasRecibidas is stored empty.
                parameters.Add(new SqlParameter("@emitidasRecibidas", dictionaryParams["facturasEmidasRecibidas"] ?? ""));
                query += " AND RfcAutenticado = @rfcEmpresa";
                parameters.Add(new SqlParameter("@rfcEmpresa", RfcEmpresa));
                if (!string.IsNullOrEmpty(dictionaryParams["rfcEmisorReceptor"]))
                {
                    // Recibidas filters the issuer's RFC and Emitidas the receiver's. The LIKE
                    // with a trailing '%' matches RFCs that start with the given text.
                    if (dictionaryParams["facturasEmidasRecibidas"] == "Recibidas")
                    {
                        query += " AND RFCEmisor LIKE @rfcEmisorReceptor + '%'";
                    }
                    else
                    {
                        query += " AND RFCReceptor LIKE @rfcEmisorReceptor + '%'";
                    }
                    parameters.Add(new SqlParameter("@rfcEmisorReceptor", dictionaryParams["rfcEmisorReceptor"]));
                }
                // An empty status leaves the status unfiltered; the effect filter below follows
                // the same rule.
                if (!string.IsNullOrEmpty(dictionaryParams["Estadocomprobante"]))
                {
                    query += " AND EstadodelComprobante = @estadoComprobante";
                    parameters.Add(new SqlParameter("@estadoComprobante", dictionaryParams["Estadocomprobante"]));
                }
                if (!string.IsNullOrEmpty(dictionaryParams["EfectoComprobante"]))
                {
                    query += " AND EfectodelComprobante = @efectoComprobante";
                    parameters.Add(new SqlParameter("@efectoComprobante", dictionaryParams["EfectoComprobante"]));
                }

                //builds date time
                String[] convertedFicha = dictionaryParams["fechaInicial"].Split('/');
                // Expects dd/MM/yyyy and reorders the three parts into yyyyMMdd, the unseparated
                // form SQL Server reads the same under any language setting; input with fewer than
                // three parts throws IndexOutOfRangeException.
                String convertedFecha = convertedFicha[2] + convertedFicha[1] + convertedFicha[0] + " 00:00:00";

                String[] convertedFfechaFinal = dictionaryParams["fechaFinal"].Split('/');
                // The end bound is set to 23:59:59, so BETWEEN takes in the whole final day, not
                // just its midnight.
                String convertedFechaFinal = convertedFfechaFinal[2] + convertedFfechaFinal[1] + convertedFfechaFinal[0] + " 23:59:59";

                query += " AND FechadeEmision BETWEEN @fechaInicial AND @fechaFinal";
                parameters.Add(new SqlParameter("@fechaInicial", convertedFecha));
                parameters.Add(new SqlParameter("@fechaFinal", convertedFechaFinal));

                lSatXml = GetRowsByQuery(query, parameters);
                // Tallies the rows just read so the public fields describe this result set.
                CountAndSumXML(lSatXml);
            }


            return lSatXml;
        }

        /// <summary>
        /// Records are matched by exact, case-sensitive string equality, so one invoice can count
        /// both by effect (Ingreso/Egreso) and by status (Vigente/Cancelado). Records with any
        /// other effect or status only add to the grand total. For example, "$1,234.50" becomes
        /// "1234.50", which Double.Parse reads under the current culture as 1234.5.
        /// </summary>
        public void CountAndSumXML(List<SatXml> SatXmlObj)
        {
            // The grand total and the per-type and per-status sums below strip "$", commas and
            // spaces before parsing. A Total that still fails to parse makes Double.Parse throw,
            // and that aborts the whole tally.
            this.sumTotalXML = SatXmlObj.Sum(x => Double.Parse(x.Total.Replace("$", "").Replace(",", "")
            .Replace(" ", "")));
            this.countXmlEgresos = SatXmlObj.Where(x => x.EfectodelComprobante == "Egreso").Count();
            this.sumTotalEgresosXML = SatXmlObj.Where(x => x.EfectodelComprobante == "Egreso").Sum(x => Double.Parse(x.Total.Replace("$", "").Replace(",", "")
            .Replace(" ", "")));
            this.countXmlIngresos = SatXmlObj.Where(x => x.EfectodelComprobante == "Ingreso").Count();
            this.sumTotalIngresosXML = SatXmlObj.Where(x => x.EfectodelComprobante == "Ingreso").Sum(x => Double.Parse(x.Total.Replace("$", "").Replace(",", "")
            .Replace(" ", "")));
            this.countXmlVigentes = SatXmlObj.Where(x => x.EstadodelComprobante == "Vigente").Count();
            this.sumTotalVigentesXML = SatXmlObj.Where(x => x.EstadodelComprobante == "Vigente").Sum(x => Double.Parse(x.Total.Replace("$", "").Replace(",", "")
            .Replace(" ", "")));
            this.countXmlCanceladas = SatXmlObj.Where(x => x.EstadodelComprobante == "Cancelado").Count();
            this.sumTotalCanceladasXML = SatXmlObj.Where(x => x.EstadodelComprobante == "Cancelado").Sum(x => Double.Parse(x.Total.Replace("$", "").Replace(",", "")
            .Replace(" ", "")));
        }
        /// <summary>
        /// Runs the query text as given, with no parameters attached.
        /// </summary>
        public List<SatXml> GetRowsByQuery(string query)
        {
            return GetRowsByQuery(query, null);
        }

        /// <summary>
        /// Runs the query against the connection returned by Lantero.getLanteroConn(). Each row
        /// is mapped to a SatXml, with every column converted to a string. The reader expects all
        /// of these columns, so the query must select them. A SqlException shows its errors and
        /// returns the rows read so far.
        /// </summary>
        private List<SatXml> GetRowsByQuery(string query, List<SqlParameter> parameters)
        {
            List<SatXml> lSatXml = new List<SatXml>();

            StringBuilder errorMessages = new StringBuilder();
            String externalConn = Lantero.getLanteroConn();
            using (SqlConnection connection = new SqlConnection(externalConn))
            {
                SqlCommand command = new SqlCommand(query, connection);
                if (parameters != null)
                    command.Parameters.AddRange(parameters.ToArray());

                try
                {
                    connection.Open();
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SatXml satXml = new SatXml();
                            // Stays empty unless the row holds a real cancellation date; a DBNull
                            // value also fails the Equals test and its ToString yields an empty
                            // string.
                            string fechaCan = "";

                            // A cancellation date equal to the 1900 placeholder is treated as "not
                            // cancelled" and stored as an empty string, whatever the culture.
                            if (!reader["FechadeCancelacion"].Equals(new DateTime(1900, 1, 1)))
                                fechaCan = reader["FechadeCancelacion"].ToString();

                            satXml.FolioFiscal = reader["FolioFiscal"].ToString();
                            satXml.RFCEmisor = reader["RFCEmisor"].ToString();
                            satXml.NombreoRazonSocialdelEmisor = reader["NombreoRazonSocialdelEmisor"].ToString();
                            satXml.RFCReceptor = reader["RFCReceptor"].ToString();
                            satXml.NombreoRazonSocialdelReceptor = reader["NombreoRazonSocialdelReceptor"].ToString();
                            satXml.FechadeEmision = reader["FechadeEmision"].ToString();
                            satXml.FechadeCertificacion = reader["FechadeCertificacion"].ToString();
                            satXml.PACqueCertifico = reader["PACqueCertifico"].ToString();
                            satXml.Total = reader["Total"].ToString();
                            satXml.EfectodelComprobante = reader["EfectodelComprobante"].ToString();
                            satXml.EstadodelComprobante = reader["EstadodelComprobante"].ToString();
                            satXml.EmitidasRecibidas = reader["EmitidasRecibidas"].ToString();
                            satXml.FechadeCancelacion = fechaCan;
                            satXml.RfcAutenticado = reader["RfcAutenticado"].ToString();
                            satXml.UrlXml = reader["UrlXml"].ToString();
                            satXml.Xml = reader["Xml"].ToString();
                            satXml.Empresa = reader["Empresa"].ToString();
                            lSatXml.Add(satXml);
                        }

                        // Returning from inside the using still runs the finally block and then
                        // disposes the connection.
                        return lSatXml;

                    }

                }
                catch (SqlException ex)
                {
                    // A SqlException can carry several errors, so every entry is appended with its
                    // index before a single message box shows them.
                    for (int i = 0; i < ex.Errors.Count; i++)
                    {
                        errorMessages.Append("Index #" + i + "\n" +
                            "Message: " + ex.Errors[i].Message + "\n" +
                            "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                            "Source: " + ex.Errors[i].Source + "\n" +
                            "Procedure: " + ex.Errors[i].Procedure + "\n");
                    }
                    MessageBox.Show(errorMessages.ToString());
                    // The caller gets a list, possibly empty or partial, instead of an exception.
                    return lSatXml;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns the RFC of the GlobalVar.GlobalEmpresas entry whose Nombre equals the given
        /// name, or an empty string if none matches.
        /// </summary>
        public string FindRfcByEmpresa(string empresa)
        {
            string currrentRfc = "";
            // Every entry is scanned with no break, so when several share the name the last one
            // decides the result, and each entry must hold Nombre and RFC keys.
            foreach (Dictionary<string, string> dictionary in GlobalVar.GlobalEmpresas)
            {
                if (dictionary["Nombre"] == empresa)
                {
                    if (string.IsNullOrEmpty(dictionary["RFC"]))
                    {
                        // An empty RFC is reported to the user and yields an empty string,
                        // replacing any RFC found in an earlier matching entry.
                        MessageBox.Show("El RFC de la empresa se encuentra vacío.");
                        currrentRfc = "";
                    }
                    else
                        currrentRfc = dictionary["RFC"];
                }
            }

            return currrentRfc;
        }

        /// <summary>
        /// Wraps the folio in a SatXml and lets that object fetch its matching records.
        /// </summary>
        public List<SatXml> GetRecordByFolioFiscal(string folioFiscal)
        {
            SatXml satXml = new SatXml
            {
                FolioFiscal = folioFiscal
            };
            return satXml.GetRecordSatXmlByFolioFical();
        }

        /// <summary>
        /// Exporta a Excel las columnas visibles del grid: la primera fila con sus encabezados y
        /// después los valores de cada renglón. El libro se guarda en la carpeta de Documentos.
        /// </summary>
        public void ExportDataGridToExcel(DataGridView dataGridView)
        {
            Excel.Application xlApp = new Excel.Application();
            Excel.Workbook xlWorkBook = xlApp.Workbooks.Add(Type.Missing);
            Excel.Worksheet xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets[1];

            // Only visible columns are exported, in the order the user sees them (DisplayIndex),
            // not their internal order.
            List<DataGridViewColumn> columnas = dataGridView.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
            for (int j = 0; j < columnas.Count; j++)
            {
                // Excel cells are 1-based, so column j goes to j + 1 and row 1 holds the headers.
                xlWorkSheet.Cells[1, j + 1] = columnas[j].HeaderText;
            }
            for (int i = 0; i < dataGridView.Rows.Count; i++)
            {
                for (int j = 0; j < columnas.Count; j++)
                {
                    // Cells are read by each column's Index, which can differ from its display
                    // position; data rows start at Excel row 2.
                    object valor = dataGridView.Rows[i].Cells[columnas[j].Index].Value;
                    xlWorkSheet.Cells[i + 2, j + 1] = valor == null ? "" : valor.ToString();
                }
            }

            // The name carries a timestamp to the second, so exports made in different seconds get
            // separate files in the Documents folder.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "XmlSat_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx");
            xlWorkBook.SaveAs(path);
            // Closing with true saves changes, and the workbook was already saved under the path
            // above.
            xlWorkBook.Close(true);
            xlApp.Quit();

            // Solo los objetos COM de Excel se liberan con Marshal
            foreach (object obj in new object[] { xlWorkSheet, xlWorkBook, xlApp })
            {
                // Releases sheet, workbook and application in that order, so the children are
                // freed before the object that owns them.
                if (Marshal.IsComObject(obj))
                    releaseObject(obj);
            }
            MessageBox.Show("El archivo de Excel se ha guardado en " + path);
        }

        /// <summary>
        /// Drops the runtime callable wrapper's reference to a COM object; a failure is shown to
        /// the user instead of being thrown.
        /// </summary>
        private void releaseObject(object obj)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
                MessageBox.Show("Exception Occured while releasing object " + ex.ToString());
            }
            finally
            {
                // Runs after every release attempt, whether it succeeded or not, which forces a
                // full collection once per released object.
                GC.Collect();
            }
        }

        public void SynXmlToLantero(List<SatXml> listXml)
        {
            String externalConn = Lantero.getLanteroConn();
            try
            {
                string currentEmpresa = "";
                // The company code comes from the entry whose Nombre equals the empresa filter;
                // the last match wins and it stays empty when none matches.
                foreach (Dictionary<string, string> dictionary in GlobalVar.GlobalEmpresas)
                {
                    if (dictionary["Nombre"] == dictionaryParams["empresa"])
                    {
                        currentEmpresa = dictionary["Empresa"];
                    }
                }

                // Sets up the progress bar for the item count and advances it once per invoice.
                InitProgressBarSAT(listXml.Count);
                foreach (SatXml satXml in listXml)
                {
                    // The first exception from any insert ends the loop, so later invoices are not
                    // attempted and the user sees the same connection message whatever the cause.
                    satXml.InsertSatXml(currentEmpresa);
                    // Moves the bar by Step (1) per invoice; the control caps Value at Maximum, so
                    // n steps from 1 stop at n.
                    progressBarSAT.PerformStep();

                }
            }
            catch (Exception)
            {
                MessageBox.Show("No se puede abrir la conexión! ");
            }
        }

        private void InitProgressBarSAT(int maxProgress)
        {
            progressBarSAT.Visible = true;
            // The range starts at 1, so an empty list still gets a Maximum of 1.
            progressBarSAT.Minimum = 1;
            progressBarSAT.Maximum = Math.Max(maxProgress, 1);
            // Value must lie within Minimum..Maximum, and 1 always does once Maximum is at least
            // 1.
            progressBarSAT.Value = 1;
            progressBarSAT.Step = 1;
        }

    }

    /// <summary>
    /// Plain container of six string properties, each backed by its own field, with no parsing or
    /// validation of quantities or amounts.
    /// </summary>
    class ConceptoSatXml
    {
        private string _clave;
        private string _descripcion;
        private string _unidad;
        private string _cantidad;
        private string _valorUnitario;
        private string _importe;

        public string clave
        {
            get { return _clave; }
            set { _clave = value; }
        }
        public string descripcion
        {
            get { return _descripcion; }
            set { _descripcion = value; }
        }
        public string unidad
        {
            get { return _unidad; }
            set { _unidad = value; }
        }
        public string cantidad
        {
            get { return _cantidad; }
            set { _cantidad = value; }
        }
        public string valorUnitario
        {
            get { return _valorUnitario; }
            set { _valorUnitario = value; }
        }
        public string importe
        {
            get { return _importe; }
            set { _importe = value; }
        }
    }

    
}
