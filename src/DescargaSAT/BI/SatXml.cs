/*
 * Maps one downloaded invoice record to a row of the SatXml table, in the SQL Server database
 * whose connection string comes from Lantero.getLanteroConn, and serializes its tagged
 * properties to JSON. Callers fill the properties, above all FolioFiscal, and then call a method
 * that acts on that instance: insert, exact lookup, lookup that also checks the stored XML, prefix
 * search returning new instances, status comparison, or delete. Every method opens and closes its
 * own connection, so calls need no particular order. SQL errors are caught: lookups then report
 * false or an empty or partial list, while insert and delete simply return.
 */
using System;

namespace DescargaSAT.BI
{
    using LiteDB;
    using Newtonsoft.Json;
    using System.Data;
    using System.Text;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Windows.Forms;

    /// <summary>
    /// Opt-in serialization writes only properties tagged JsonProperty; every property here is
    /// tagged, so the JSON holds the whole record, including RutaRaiz, which the database methods
    /// never read or write.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SatXml
    {
        private string _FolioFiscal;
        /// <summary>
        /// Key for every query: insert stores it, lookups and delete match it exactly, and
        /// GetRecordSatXmlByFolioFical uses it as a prefix.
        /// </summary>
        [JsonProperty]
        public string FolioFiscal { get => _FolioFiscal; set => _FolioFiscal = value;  }

        private string _RFCEmisor;
        [JsonProperty]
        public string RFCEmisor { get => _RFCEmisor; set => _RFCEmisor = value; }

        private string _NombreoRazonSocialdelEmisor;
        [JsonProperty]
        public string NombreoRazonSocialdelEmisor { get => _NombreoRazonSocialdelEmisor; set => _NombreoRazonSocialdelEmisor = value; }

        private string _RFCReceptor;
        [JsonProperty]
        public string RFCReceptor { get => _RFCReceptor; set => _RFCReceptor = value; }

        private string _NombreoRazonSocialdelReceptor;
        [JsonProperty]
        public string NombreoRazonSocialdelReceptor { get => _NombreoRazonSocialdelReceptor; set => _NombreoRazonSocialdelReceptor = value; }

        private string _FechadeEmision;
        /// <summary>
        /// Dates are kept as text; InsertSatXml sends an empty one as "19000101" and passes
        /// non-empty text unchanged.
        /// </summary>
        [JsonProperty]
        public string FechadeEmision { get => _FechadeEmision; set => _FechadeEmision = value; }

        private string _FechadeCertificacion;
        [JsonProperty]
        public string FechadeCertificacion { get => _FechadeCertificacion; set => _FechadeCertificacion = value; }

        private string _PACqueCertifico;
        [JsonProperty]
        public string PACqueCertifico { get => _PACqueCertifico; set => _PACqueCertifico = value; }

        private string _Total;
        /// <summary>
        /// Kept as display text; InsertSatXml strips dollar signs before storing it and sends "0"
        /// when it is empty.
        /// </summary>
        [JsonProperty]
        public string Total { get => _Total; set => _Total = value; }

        private string _EfectodelComprobante;
        [JsonProperty]
        public string EfectodelComprobante { get => _EfectodelComprobante; set => _EfectodelComprobante = value; }

        private string _EstadodelComprobante;
        /// <summary>
        /// FindByFolioFiscalAndEstadodelComprobante compares this value against the status already
        /// stored for the same folio.
        /// </summary>
        [JsonProperty]
        public string EstadodelComprobante { get => _EstadodelComprobante; set => _EstadodelComprobante = value; }

        private string _EmitidasRecibidas;
        [JsonProperty]
        public string EmitidasRecibidas { get => _EmitidasRecibidas; set => _EmitidasRecibidas = value; }

        private string _FechadeCancelacion;
        /// <summary>
        /// Read back as empty when the stored value is the 1900 placeholder that InsertSatXml
        /// writes for a missing cancellation date.
        /// </summary>
        [JsonProperty]
        public string FechadeCancelacion { get => _FechadeCancelacion; set => _FechadeCancelacion = value; }

        private string _RfcAutenticado;
        [JsonProperty]
        public string RfcAutenticado { get => _RfcAutenticado; set => _RfcAutenticado = value; }

        private string _RutaRaiz;
        [JsonProperty]
        public string RutaRaiz { get => _RutaRaiz; set => _RutaRaiz = value; }

        private string _UrlXml;
        [JsonProperty]
        public string UrlXml { get => _UrlXml; set => _UrlXml = value; }

        private string _Xml;
        /// <summary>
        /// Holds the invoice XML text, or the marker "ErrorXml", which FindByFolioFiscalAndXmlValid
        /// treats as a failed earlier record and deletes.
        /// </summary>
        [JsonProperty]
        public string Xml { get => _Xml; set => _Xml = value; }

        private string _Empresa;
        /// <summary>
        /// Filled only when rows are read back; InsertSatXml stores its empresa argument instead of
        /// this property.
        /// </summary>
        [JsonProperty]
        public string Empresa { get => _Empresa; set => _Empresa = value; }

        /// <summary>
        /// Writes this instance as one new row, replacing empty optional text with "", empty dates
        /// with "19000101" and an empty total with "0", and stamping the row with the given
        /// empresa. FolioFiscal and RFCEmisor are sent as they are. A SqlException ends the call
        /// without the row and without any exception reaching the caller.
        /// </summary>
        public void InsertSatXml(String empresa)
        {

            StringBuilder sError = new StringBuilder();
            String strConn = Lantero.getLanteroConn();
            using (SqlConnection cn = new SqlConnection(strConn))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = cn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "INSERT INTO SatXml (FolioFiscal, RFCEmisor, NombreoRazonSocialdelEmisor, RFCReceptor, NombreoRazonSocialdelReceptor, FechadeEmision, FechadeCertificacion, PACqueCertifico, Total, EfectodelComprobante, EstadodelComprobante, EmitidasRecibidas, FechadeCancelacion, RfcAutenticado, UrlXml, Xml, Empresa) VALUES (@FolioFiscal, @RFCEmisor, @NombreoRazonSocialdelEmisor, @RFCReceptor, @NombreoRazonSocialdelReceptor, @FechadeEmision, @FechadeCertificacion, @PACqueCertifico, @Total, @EfectodelComprobante, @EstadodelComprobante, @EmitidasRecibidas, @FechadeCancelacion, @RfcAutenticado, @UrlXml, @Xml, @Empresa);";
                    // AddWithValue receives the enum as its value, and the Value assignment then
                    // replaces it, so the parameter carries the FolioFiscal string.
                    cmd.Parameters.AddWithValue("@FolioFiscal", SqlDbType.UniqueIdentifier).Value =  FolioFiscal;
                    cmd.Parameters.AddWithValue("@RFCEmisor", RFCEmisor);
                    cmd.Parameters.AddWithValue("@NombreoRazonSocialdelEmisor", String.IsNullOrEmpty(NombreoRazonSocialdelEmisor) ? "" : NombreoRazonSocialdelEmisor);
                    cmd.Parameters.AddWithValue("@RFCReceptor", String.IsNullOrEmpty(RFCReceptor) ? "" : RFCReceptor);
                    cmd.Parameters.AddWithValue("@NombreoRazonSocialdelReceptor", String.IsNullOrEmpty(NombreoRazonSocialdelReceptor) ? "" : NombreoRazonSocialdelReceptor);
                    // An empty date becomes the placeholder "19000101", so the row never gets an
                    // empty date string; the certification and cancellation dates use the same
                    // placeholder.
                    cmd.Parameters.AddWithValue("@FechadeEmision", String.IsNullOrEmpty(FechadeEmision) ? "19000101" : FechadeEmision);
                    cmd.Parameters.AddWithValue("@FechadeCertificacion", String.IsNullOrEmpty(FechadeCertificacion) ? "19000101" : FechadeCertificacion);
                    cmd.Parameters.AddWithValue("@PACqueCertifico", String.IsNullOrEmpty(PACqueCertifico) ? "" : PACqueCertifico);
                    // Example: "$1,250.00" is sent as "1,250.00"; only the dollar sign is removed,
                    // the thousands comma stays, and an empty total becomes "0".
                    cmd.Parameters.AddWithValue("@Total", String.IsNullOrEmpty(Total) ? "0" : Total.Replace("$", ""));
                    cmd.Parameters.AddWithValue("@EfectodelComprobante", String.IsNullOrEmpty(EfectodelComprobante) ? "" : EfectodelComprobante);
                    cmd.Parameters.AddWithValue("@EstadodelComprobante", String.IsNullOrEmpty(EstadodelComprobante) ? "" : EstadodelComprobante);
                    cmd.Parameters.AddWithValue("@EmitidasRecibidas", String.IsNullOrEmpty(EmitidasRecibidas) ? "" : EmitidasRecibidas);
                    // GetRecordSatXmlByFolioFical turns this placeholder back into an empty
                    // cancellation date when it reads the row.
                    cmd.Parameters.AddWithValue("@FechadeCancelacion", String.IsNullOrEmpty(FechadeCancelacion) ? "19000101" : FechadeCancelacion);
                    cmd.Parameters.AddWithValue("@RfcAutenticado", String.IsNullOrEmpty(RfcAutenticado) ? "" : RfcAutenticado);
                    cmd.Parameters.AddWithValue("@UrlXml", String.IsNullOrEmpty(UrlXml) ? "" : UrlXml);
                    cmd.Parameters.AddWithValue("@Xml", String.IsNullOrEmpty(Xml) ? "" : Xml);
                    cmd.Parameters.AddWithValue("@Empresa", empresa);

                    try
                    {
                        cn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException sqlEx)
                    {
                        // Each error's message, line, source and procedure are appended to sError;
                        // the row is not written and the method returns normally.
                        for (int i = 0; i < sqlEx.Errors.Count; i++)
                        {
                            sError.Append("Index #" + i + "\n" + "Message: " + sqlEx.Errors[i].Message + "\n" + "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" + "Source: " + sqlEx.Errors[i].Source + "\n" + "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                        }
                }                
                    finally
                    {                        
                        // Closing in finally releases the connection after a failure as well as
                        // after success.
                        cn.Close();
                    }
                }
            }

        }

        /// <summary>
        ///  trae true si existe el FolioFiscal depende de la base de datos del AppConfig
        /// </summary>
        /// <returns>boolean</returns> 
        public Boolean FindByFolioFiscal()
        {
            // Exact match on FolioFiscal: the first row read returns true and no row returns
            // false. A SqlException is written to the console and also returns false, so an
            // unreachable database answers the same as a missing folio.
            StringBuilder sError = new StringBuilder();
            String strConn = Lantero.getLanteroConn();
            using (SqlConnection cn = new SqlConnection(strConn))
            {
                string selectSQL = "SELECT FolioFiscal FROM satxml WHERE FolioFiscal=@FolioFiscal";
                SqlCommand cmd = new SqlCommand(selectSQL, cn);
                // FolioFiscal must be non-null here, because ToString() is called on it before any
                // connection is opened.
                cmd.Parameters.AddWithValue("@FolioFiscal", FolioFiscal.ToString());
                try
                {
                    cn.Open();

                    using (SqlDataReader myReader = cmd.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            // Returning from inside the reader's using block still disposes the
                            // reader and runs the finally that closes the connection.
                            return true;
                        }
                    }
                    return false;
                }
                catch (SqlException sqlEx)
                {
                    for (int i = 0; i < sqlEx.Errors.Count; i++)
                    {
                        sError.Append("Index #" + i + "\n" + "Message: " + sqlEx.Errors[i].Message + "\n" + "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" + "Source: " + sqlEx.Errors[i].Source + "\n" + "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                    }
                    Console.WriteLine(sError.ToString());
                    return false;
                }
                finally
                {
                    cn.Close();
                }
            }
        }

        /// <summary>
        ///  trae true si existe el FolioFiscal y el XML es válido
        /// </summary>
        /// <returns>boolean</returns> 
        public Boolean FindByFolioFiscalAndXmlValid()
        {
            // Works like FindByFolioFiscal, but also reads the Xml column. A stored "ErrorXml"
            // marker means the row holds no usable XML, so the row is deleted and the answer is
            // false, the same as if the folio had never been stored. Any other content answers
            // true.
            StringBuilder sError = new StringBuilder();
            String strConn = Lantero.getLanteroConn();
            using (SqlConnection cn = new SqlConnection(strConn))
            {
                string selectSQL = "SELECT FolioFiscal, Xml FROM satxml WHERE FolioFiscal=@FolioFiscal";
                SqlCommand cmd = new SqlCommand(selectSQL, cn);
                cmd.Parameters.AddWithValue("@FolioFiscal", FolioFiscal.ToString());
                try
                {
                    cn.Open();
                    using (SqlDataReader myReader = cmd.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            // Only the first row is examined, since both branches return;
                            // DeleteByFolioFiscal opens its own connection, so it can run while
                            // this reader is still open.
                            if (myReader[1].ToString() == "ErrorXml")
                            {
                                //eliminar de la base de datos, si existe es porque tuvo un error anterior
                                DeleteByFolioFiscal();
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        
                        }
                    }
                    return false;
                }
                catch (SqlException sqlEx)
                {
                    for (int i = 0; i < sqlEx.Errors.Count; i++)
                    {
                        sError.Append("Index #" + i + "\n" + "Message: " + sqlEx.Errors[i].Message + "\n" + "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" + "Source: " + sqlEx.Errors[i].Source + "\n" + "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                    }
                    Console.WriteLine(sError.ToString());
                    // A failure before the marker is read leaves the row in place and answers
                    // false.
                    return false;
                }
                finally
                {
                    cn.Close();
                }
            }
        }


        /// <summary>
        ///  trae los registros cuyo FolioFiscal empieza con el FolioFiscal dado
        /// </summary>
        /// <returns>List de SatXml</returns> 
        public List<SatXml> GetRecordSatXmlByFolioFical()
        {
            // Prefix search that builds a new SatXml for every row whose FolioFiscal starts with
            // this one. For example, "AB" matches both "AB12" and "ABCD", and an empty FolioFiscal
            // matches every row. On a SqlException the error details are shown and the rows already
            // read are returned, so the list may be empty or partial.
            List<SatXml> ListSatXml = new List<SatXml>();
            StringBuilder sError = new StringBuilder();
            String strConn = Lantero.getLanteroConn();
            using (SqlConnection cn = new SqlConnection(strConn))
            {
                // The wildcard is appended in SQL, so the parameter holds only the prefix; a '%'
                // or '_' inside FolioFiscal still acts as a LIKE wildcard.
                string selectSQL = "SELECT * FROM satxml WHERE FolioFiscal LIKE @FolioFiscal + '%'";
                SqlCommand cmd = new SqlCommand(selectSQL, cn);
                cmd.Parameters.AddWithValue("@FolioFiscal", FolioFiscal.ToString());
                try
                {
                    cn.Open();
                    
                    using (SqlDataReader myReader = cmd.ExecuteReader())
                    {                        
                        while (myReader.Read())
                        {
                            String fechaCan = "";

                            // The 1900 placeholder written by InsertSatXml leaves the cancellation
                            // date empty, whatever the culture; any other value is copied as the
                            // reader formats it.
                            if (!myReader["FechadeCancelacion"].Equals(new DateTime(1900, 1, 1)))
                            {
                                fechaCan = myReader["FechadeCancelacion"].ToString();
                            }
                            SatXml satXml = new SatXml();
                            satXml.FolioFiscal = myReader["FolioFiscal"].ToString();
                            satXml.RFCEmisor = myReader["RFCEmisor"].ToString();
                            satXml.NombreoRazonSocialdelEmisor = myReader["NombreoRazonSocialdelEmisor"].ToString();
                            satXml.RFCReceptor = myReader["RFCReceptor"].ToString();
                            satXml.NombreoRazonSocialdelReceptor = myReader["NombreoRazonSocialdelReceptor"].ToString();
                            // Dates and Total are copied as the reader's ToString() text of the
                            // stored column, not as the strings originally inserted.
                            satXml.FechadeEmision = myReader["FechadeEmision"].ToString();
                            satXml.FechadeCertificacion = myReader["FechadeCertificacion"].ToString();
                            satXml.PACqueCertifico = myReader["PACqueCertifico"].ToString();
                            satXml.Total = myReader["Total"].ToString();
                            satXml.EfectodelComprobante = myReader["EfectodelComprobante"].ToString();
                            satXml.EstadodelComprobante = myReader["EstadodelComprobante"].ToString();
                            satXml.EmitidasRecibidas = myReader["EmitidasRecibidas"].ToString();
                            satXml.FechadeCancelacion = fechaCan;
                            satXml.RfcAutenticado = myReader["RfcAutenticado"].ToString();
                            satXml.UrlXml = myReader["UrlXml"].ToString();
                            satXml.Xml = myReader["Xml"].ToString();
                            satXml.Empresa = myReader["Empresa"].ToString();
                            ListSatXml.Add(satXml);
                        }
                        // Returning inside the using block disposes the reader, and the finally
                        // closes the connection.
                        return ListSatXml;
                    }                   
                    
                }
                catch (SqlException sqlEx)
                {
                    for (int i = 0; i < sqlEx.Errors.Count; i++)
                    {
                        sError.Append("Index #" + i + "\n" + "Message: " + sqlEx.Errors[i].Message + "\n" + "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" + "Source: " + sqlEx.Errors[i].Source + "\n" + "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                    }                    
                    MessageBox.Show(sError.ToString());
                    return ListSatXml;
                }
                finally
                {
                    cn.Close();
                }
            }
        }

        /// <summary>
        ///  trae true si existe el FolioFiscal con un EstadodelComprobante distinto
        /// </summary>
        /// <returns>boolean</returns> 
        public Boolean FindByFolioFiscalAndEstadodelComprobante()
        {
            // True when a row with this FolioFiscal exists whose stored EstadodelComprobante
            // differs from this instance's, for example stored "A" and current "B". False when the
            // statuses match, the folio is absent, or a SqlException occurs, in which case nothing
            // is printed.
            StringBuilder sError = new StringBuilder();
            String strConn = Lantero.getLanteroConn();
            using (SqlConnection cn = new SqlConnection(strConn))
            {
                string selectSQL = "SELECT FolioFiscal FROM satxml WHERE FolioFiscal=@FolioFiscal AND EstadodelComprobante <>@EstadodelComprobante";
                SqlCommand cmd = new SqlCommand(selectSQL, cn);
                cmd.Parameters.AddWithValue("@FolioFiscal", FolioFiscal.ToString());
                // Both FolioFiscal and EstadodelComprobante must be non-null; a row whose stored
                // status is NULL never satisfies <> in SQL, so it answers false.
                cmd.Parameters.AddWithValue("@EstadodelComprobante", EstadodelComprobante.ToString());
                try
                {
                    cn.Open();
                    
                    using (SqlDataReader myReader = cmd.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            return true;
                        }
                    }
                        return false;
                }
                catch (SqlException sqlEx)
                {
                    for (int i = 0; i < sqlEx.Errors.Count; i++)
                    {
                        sError.Append("Index #" + i + "\n" + "Message: " + sqlEx.Errors[i].Message + "\n" + "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" + "Source: " + sqlEx.Errors[i].Source + "\n" + "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                    }
                    return false;
                }
                finally
                {
                    cn.Close();
                }
            }
        }

        /// <summary>
        ///  Delete Folio Fiscal en la Base de datos del AppConfig
        /// </summary>
        /// <returns>void</returns> 
        public void DeleteByFolioFiscal()
        {
            // Removes every row with this FolioFiscal; FindByFolioFiscalAndXmlValid calls it for
            // rows marked "ErrorXml". A null FolioFiscal is sent as "", and a SqlException is
            // caught, so the caller is never told whether anything was deleted.
            StringBuilder sError = new StringBuilder();
            String strConn = Lantero.getLanteroConn();
            using (SqlConnection cn = new SqlConnection(strConn))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = cn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "DELETE FROM satxml WHERE FolioFiscal=@FolioFiscal";
                    cmd.Parameters.AddWithValue("@FolioFiscal", FolioFiscal ?? "");

                    try
                    {
                        cn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException sqlEx)
                    {
                        for (int i = 0; i < sqlEx.Errors.Count; i++)
                        {
                            sError.Append("Index #" + i + "\n" + "Message: " + sqlEx.Errors[i].Message + "\n" + "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" + "Source: " + sqlEx.Errors[i].Source + "\n" + "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                        }
                    }
                    finally
                    {
                        cn.Close();
                    }
                }
            }
        }

        

    }
}
