/*
 * Nine static properties, each a plain get and set over its own backing field with no checks. All
 * callers in the process share one copy, and the last write wins. The four SQL values feed the
 * connection string, and the five session values include two ints.
 */
namespace DescargaSAT.BI
{
    /// <summary>
    /// Holds the connection and session values that Lantero.setAllParams parses; they are
    /// overwritten on every getLanteroConn call.
    /// </summary>
    public static class LanteroParams
    {
        private static string _SQL_Server;
        private static string _SQL_DataBase;
        private static string _SQL_Login;
        private static string _SQL_Password;
        private static string _Lantero_Empresa;
        /// <summary>
        /// Set through Convert.ToInt32. A non-numeric or out-of-range value throws before
        /// assignment, which leaves this field and every later one in the parse order with their
        /// earlier values.
        /// </summary>
        private static int _Lantero_Sucursal;
        private static string _Lantero_Usuario;
        private static string _Lantero_Fecha;
        private static int _Lantero_Estacion;


        /// <summary>
        /// Written after "Data Source=tcp:" when getLanteroConn builds the connection string.
        /// </summary>
        public static string SQL_Server
        {
            get { return _SQL_Server; }
            set { _SQL_Server = value; }
        }

        public static string SQL_DataBase
        {
            get { return _SQL_DataBase; }
            set { _SQL_DataBase = value; }
        }

        public static string SQL_Login
        {
            get { return _SQL_Login; }
            set { _SQL_Login = value; }
        }

        /// <summary>
        /// Keeps all the text after the first "=" of its line, so it may itself contain "=".
        /// </summary>
        public static string SQL_Password
        {
            get { return _SQL_Password; }
            set { _SQL_Password = value; }
        }

        public static string Lantero_Empresa
        {
            get { return _Lantero_Empresa; }
            set { _Lantero_Empresa = value; }
        }

        public static int Lantero_Sucursal
        {
            get { return _Lantero_Sucursal; }
            set { _Lantero_Sucursal = value; }
        }

        public static string Lantero_Usuario
        {
            get { return _Lantero_Usuario; }
            set { _Lantero_Usuario = value; }
        }

        public static string Lantero_Fecha
        {
            get { return _Lantero_Fecha; }
            set { _Lantero_Fecha = value; }
        }

        public static int Lantero_Estacion
        {
            get { return _Lantero_Estacion; }
            set { _Lantero_Estacion = value; }
        }
    }
}
