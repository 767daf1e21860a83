using System.Runtime.InteropServices;
using DescargaSAT.BI;

namespace DescargaSAT.Utilities
{
    /// <summary>
    /// Objeto que el WebBrowser del portal del SAT expone al script inyectado (window.external)
    /// </summary>
    [ComVisible(true)]
    public class ScriptingPortalSAT
    {
        private ControlsPortalSAT controlsPortalSAT;

        internal ScriptingPortalSAT(ControlsPortalSAT controlsPortal)
        {
            this.controlsPortalSAT = controlsPortal;
        }

        /// <summary>
        /// Lo llama Script.js con el JSON de los XML seleccionados, "Error:RFC" o "[]"
        /// </summary>
        /// <param name="stringJson">JSON que se recibe con los objetos de tipo XML a consultar</param>
        public void ValidateAndDownloadRecordsSAT(string stringJson)
        {
            controlsPortalSAT.ValidateAndDownloadRecordsSAT(stringJson);
        }
    }
}
