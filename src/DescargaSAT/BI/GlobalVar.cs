using System;
using System.Collections.Generic;

namespace DescargaSAT.BI
{
    /// <summary>
    /// Varaible global, en la que se almacenan las empresas y el RFC de dichas empresas
    /// </summary>
    public static class GlobalVar
    {
        // String
        public const string GlobalString = "Important Text";
        /// <summary>
        /// Null until Empresas.GetEmpresasAndRfc fills it. Slots can remain null if fewer rows are
        /// read than were counted.
        /// </summary>
        private static Dictionary<string, string>[] _globalEmpresas;

        /// <summary>
        /// Empresa seleccionada que se exporta el XML
        /// </summary>
        public static string RfcEmpresa;
        /// <summary>
        /// Bandera de validación de las empresas que se asocian a un usuario
        /// </summary>
        public static bool GlobalBooleaEmpresas;

        /// <summary>
        /// Arreglo con el listado de las empresas asociadas al usuario
        /// </summary>
        public static Dictionary<string, string>[] GlobalEmpresas
        {
            get { return _globalEmpresas; }
            set
            {
                _globalEmpresas = value;
            }
        }
    }
}
