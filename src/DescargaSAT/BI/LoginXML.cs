using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Data.SqlClient;
using DescargaSAT;

namespace DescargaSAT.BI
{
    internal class LoginXML
    {
        private string user;
        private string pwd;

        private Dictionary<string, string> dictionaryParams = new Dictionary<string, string>();


        /// <summary>
        /// Objeto de que verifica si coinciden los campos de Usuario y Contraseña de Lantero
        /// </summary>
        /// <param name="user">Usuario de Lantero</param>
        /// <param name="pwd">Contraseña de Lantero</param>
        public LoginXML(string user, string pwd)
        {
            this.user = user;
            this.pwd = pwd;
        }

        public void LoginUserXml()
        {
            // Extraemos la cadena encriptada de la base de datos para obtener la extracción cadena de conexion a Lantero
            string pwdEncrypt = GetPwdEncrypt();

            // Extraemos la cadena de conexion a Lantero
            string connectionString = Lantero.getLanteroConn();

            // The stored value is compared with the password after it is transformed by
            // dbo.fnPassword, never with the plain text.
            string queryUser = "SELECT Usuario, Contrasena FROM dbo.Usuario Where Usuario = @Usuario AND Contrasena = @Contrasena";

            // When the transform returns an empty string, or its query fails, login is skipped
            // with no message.
            if (!string.IsNullOrEmpty(pwdEncrypt))
            {
                //  Block of code to try
                try
                {
                    using (SqlConnection cnn = new SqlConnection(connectionString))
                    {
                        SqlCommand command = new SqlCommand(queryUser, cnn);
                        // A null user is sent as DBNull. The equality comparison then matches no
                        // rows, which is reported like a wrong user or password.
                        command.Parameters.AddWithValue("@Usuario", (object)user ?? DBNull.Value);
                        command.Parameters.AddWithValue("@Contrasena", pwdEncrypt);
                        cnn.Open();

                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            if (!dataReader.HasRows)
                                MessageBox.Show("No se puede iniciar sesión");
                            while (dataReader.Read())
                            {
                                // The query already filters on Usuario, so any row that comes back
                                // normally matches. Note that the database collation may match
                                // without case sensitivity, while this comparison is ordinal.
                                if (dataReader[0].ToString() == user)
                                {
                                    // Se cargan las empresas y sus RFC
                                   Empresas.GetEmpresasAndRfc();
                                }
                                else
                                MessageBox.Show("No se puede iniciar sesión");

                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("No se puede abrir la conexión! ");
                    Console.WriteLine(e);
                }
               
            }
        }

        /// <summary>
        /// Extra la cadena de la contraseña encriptada y compara que el usuario y la contraseña sean iguales en Lantero
        /// </summary>
        /// <returns>La clave encriptada de la cadena</returns>
        private string GetPwdEncrypt() {

            // Asks SQL Server to transform the password the same way it was stored, so the result
            // can be compared in the next query.
            string passEcrypt = "select dbo.fnPassword(@PASSWORD)";
            string passEcryptResult = "";

            // Extraemos la cadena de conexion a Lantero
            string connectionString = Lantero.getLanteroConn();

            //  Block of code to try
            try
            {
                using (SqlConnection cnn = new SqlConnection(connectionString))
                {
                    SqlCommand command = new SqlCommand(passEcrypt, cnn);
                    // Se pasa la contraseña como parámetro de la consulta
                    command.Parameters.AddWithValue("@PASSWORD", (object)pwd ?? DBNull.Value);

                    cnn.Open();
                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {

                        while (dataReader.Read())
                        {
                            // The scalar function returns one row; a NULL result is read as an
                            // empty string.
                            passEcryptResult = dataReader[0].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("No se puede abrir la conexión! ");
                Console.WriteLine(e);
            }

            return passEcryptResult;
        }
    }
}
