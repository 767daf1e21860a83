/*
 * Fills GlobalVar.GlobalEmpresas with one dictionary per company row, holding the keys Empresa,
 * Nombre and RFC. A first query counts the rows to size the array, and a second query reads the
 * rows into it in order. GlobalBooleaEmpresas becomes true once a row is read and false after
 * either query fails. When the count is zero, neither the flag nor the array is changed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;
using DescargaSAT.BI;
using DescargaSAT;

namespace DescargaSAT.BI
{
    static class Empresas
    {
        public static void GetEmpresasAndRfc() {

            // Extraemos la cadena de conexion a Lantero
            string connectionString = Lantero.getLanteroConn();
            string sqlQuery = "Select Empresa, Nombre, RFC FROM dbo.Empresa";
            int countEmpreasa = 0;
            string sqlQueryCountEmpresa = "Select Count(*) FROM dbo.Empresa";


            try
            {
                using (SqlConnection cnn = new SqlConnection(connectionString))
                {
                    SqlCommand command = new SqlCommand(sqlQueryCountEmpresa, cnn);

                    cnn.Open();
                    // ExecuteScalar returns COUNT(*) as an int. If this query fails, the value
                    // stays 0, so the read below is skipped.
                    countEmpreasa = (int)command.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                GlobalVar.GlobalBooleaEmpresas = false;
                MessageBox.Show("No se puede abrir la conexión! ");
                Console.WriteLine(e);
            }

            if (countEmpreasa > 0) { 
                try
                {
                    using (SqlConnection cnn = new SqlConnection(connectionString))
                    {
                        SqlCommand command = new SqlCommand(sqlQuery, cnn);

                        cnn.Open();

                        // A new array replaces any earlier list, and each row that is read fills
                        // the next slot, indexed by count.
                        GlobalVar.GlobalEmpresas = new Dictionary<string, string>[countEmpreasa];
                        int count = 0;
        
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {        
                            while (dataReader.Read())
                            {
                             
                                GlobalVar.GlobalBooleaEmpresas = true;

                                Dictionary<string, string> dictionaryParams = new Dictionary<string, string>();
                                dictionaryParams.Add("Empresa", dataReader[0].ToString());
                                dictionaryParams.Add("Nombre", dataReader[1].ToString());
                                // A NULL RFC becomes an empty string here, which
                                // ControlsPortalSAT.GetRfcEmpresas skips when it joins the RFCs.
                                dictionaryParams.Add("RFC", dataReader[2].ToString());
                                
                                GlobalVar.GlobalEmpresas[count] = dictionaryParams;
                                
                                count++;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // This can be reached after the array was replaced, so rows read before the
                    // failure stay in it.
                    GlobalVar.GlobalBooleaEmpresas = false;
                    MessageBox.Show("No se puede abrir la conexión! ");
                    Console.WriteLine(e);
                }
            }

            
        }
    }
}
