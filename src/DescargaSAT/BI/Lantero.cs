using System;

namespace DescargaSAT.BI
{
    public static class Lantero
    {
        /// <summary>
        /// Expects at least nine lines, separated by "\n", in a fixed order, each written as
        /// "key=value": server, database, login, password, company, branch, user, date, station.
        /// Only the text after the first "=" is kept, so a value that itself contains "=" gets
        /// truncated, except the password, which keeps all the text after its first "=". A line
        /// with fewer fields or no "=" throws IndexOutOfRange.
        /// </summary>
        public static void setAllParams(string inputChain)
        {
            // A "\r\n" line ending would leave a trailing "\r" on each value.
            string[] paramsConection = inputChain.Split(new[] { "\n" }, StringSplitOptions.None);
            LanteroParams.SQL_Server = paramsConection[0].Split(new[] { "=" }, StringSplitOptions.None)[1];
            LanteroParams.SQL_DataBase = paramsConection[1].Split(new[] { "=" }, StringSplitOptions.None)[1];
            LanteroParams.SQL_Login = paramsConection[2].Split(new[] { "=" }, StringSplitOptions.None)[1];
            LanteroParams.SQL_Password = paramsConection[3].Split(new[] { "=" }, 2, StringSplitOptions.None)[1];
            LanteroParams.Lantero_Empresa = paramsConection[4].Split(new[] { "=" }, StringSplitOptions.None)[1];
            LanteroParams.Lantero_Sucursal = Convert.ToInt32(paramsConection[5].Split(new[] { "=" }, StringSplitOptions.None)[1]);
            LanteroParams.Lantero_Usuario = paramsConection[6].Split(new[] { "=" }, StringSplitOptions.None)[1];
            LanteroParams.Lantero_Fecha = paramsConection[7].Split(new[] { "=" }, StringSplitOptions.None)[1];
            LanteroParams.Lantero_Estacion = Convert.ToInt32(paramsConection[8].Split(new[] { "=" }, StringSplitOptions.None)[1]);
        }

        /// <summary>
        /// Extrae la cadena de conexión de Lantero
        /// </summary>
        /// <returns>Regresa la cadena de conexion a Lantero</returns>
        public static string getLanteroConn()
        {
            // Null unless LanteroEncrypt.chainEncryp was set first, and then Split throws
            // NullReferenceException.
            setAllParams(LanteroEncrypt.chainDecryp);

            // The values are concatenated without any quoting, so a ';' inside a password breaks
            // the connection string. Example: server srv1 and database db1 give "Data
            // Source=tcp:srv1;Initial Catalog=db1;...".
            string connectionString =   "Data Source=tcp:" + LanteroParams.SQL_Server +
                                        ";Initial Catalog=" + LanteroParams.SQL_DataBase +
                                        ";User ID=" + LanteroParams.SQL_Login +
                                        ";Password=" + LanteroParams.SQL_Password;

            return connectionString;
        }

    }
}
