using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Drawing;
using System.Xml.Linq;
using System.Xml;
using System.Reflection;
using Newtonsoft.Json;
using System.Configuration;
using mshtml;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using LiteDB;



namespace DescargaSAT.BI
{
    internal class LoadXmlSat
    {
        /// <summary>
        /// These counters are reset for each batch and read by the summary message when the last
        /// item is reached.
        /// </summary>
        public int countXmlValid = 0;
        public int countXmlInValid = 0;
        public bool flagLoad500 = false;

        private WebBrowser mainBrowserSAT;
        private ProgressBar progressBarSAT;

        /// <summary>
        /// This one value does two jobs: it is the INTERNET_COOKIE_HTTPONLY flag, and it is the
        /// starting buffer size of 8192 characters.
        /// </summary>
        private const int InternetCookieHttponly = 0x2000;

        public LoadXmlSat(WebBrowser mainB, ProgressBar progressB)
        {
            this.mainBrowserSAT = mainB;
            this.progressBarSAT = progressB;
        }

        public void ValidateAndGenerateRecordsSAT(string stringJsonSAT)
        {
            // Validad String JSON venga bien formado y contenga documentos
            if (string.IsNullOrEmpty(stringJsonSAT) || stringJsonSAT == "Error:RFC" || stringJsonSAT == "[]")
            {
                if (stringJsonSAT == "Error:RFC")
                {
                    MessageBox.Show("El RFC no se encuentra dentro de la empresas");
                    // Se elimina el cache para eliminar la sesión y cerrar el navegador
                    dynamic documentSAT = mainBrowserSAT.Document;
                    // Clears the authentication cache so the rejected SAT session cannot be reused
                    // after the refresh.
                    documentSAT.ExecCommand("ClearAuthenticationCache", false, null);
                    // Hay que refrescar la pagina
                    mainBrowserSAT.Refresh();
                }
                else
                {
                    MessageBox.Show("Debes de seleccioar por lo menos un XML");
                }
                
            }
            else
            {

               
                // Se crea el objeto de tipo WebClient, pasamos le juego de Cookies para que mantenga la sesion del
                // WebBrowser de mainBrowserSAT
                WebClient myWebClient = new WebClient();

                myWebClient.Encoding = Encoding.UTF8;
                // The WebClient sends the browser's cookies, HttpOnly ones included, so its
                // requests share the portal session the user is signed in to.
                myWebClient.Headers.Add(System.Net.HttpRequestHeader.Cookie, GetUriCookieContainer(mainBrowserSAT.Document.Url));
     
                // Se asigna un valor que represente si ya se inicio el PpgressBar de SAT
                flagLoad500 = false;
                // La variable para que se inicie el procsado de los XML y se inicie el PpgressBar de SAT
                bool InitLoadXmlSAT = false;

                // Deserializamos el JSON para generar tipo XML
                List<SatXml> listObjSAT = JsonConvert.DeserializeObject<List<SatXml>>(stringJsonSAT);

                int count = 0;
                countXmlValid = 0;
                countXmlInValid = 0;
                // Se recorre cada objeto que contienen la patrte escencial de un XML
                foreach (SatXml ObjSat in listObjSAT)
                {
                    count++;

                    // Runs only for the first item, so the folder check uses only the first item's
                    // RFC and direction.
                    if (InitLoadXmlSAT == false)
                    {
                        //Con el numero de archivos XML se inicializa el PpgressBar
                        InitProgressBarSAT(listObjSAT.Count);

                        // Se asigna el valor de InitLoadXmlSAT como true, para que no vuelva a reascribirse el tamaño del PpgressBar de SAT
                        InitLoadXmlSAT = true;

                        // Si no existe la ruta la crea
                        IfNotExistsCreateFolderSAT(ConfigurationManager.AppSettings["DownloadPathSat"] + ObjSat.RfcAutenticado + @"\" + ObjSat.EmitidasRecibidas);
                    }

                  

                    // Se contruye la ruta raiz donde se guardaran los xml descargados a partir del archivo de configuración
                    ObjSat.RutaRaiz = ConfigurationManager.AppSettings["DownloadPathSat"] + ObjSat.RfcAutenticado + @"\";

                    // Deletes the stored record when the folio is found with its invoice status,
                    // so the existence check below will download it again.
                    FindByFolioFiscalAndEstadodelComprobante(ObjSat);

                    // Se busca el registro de FolioFiscal dentro de los registros
                    if (!ObjSat.FindByFolioFiscalAndXmlValid())
                    {
                            // Se descarga el XML como string
                            DownloadXmlSAT(ObjSat, myWebClient, true);
                    }

                    //Se inicia el ProgressBar de SAT
                    progressBarSAT.Value = count;

                    // Propiedad Text de ProgressBar
                    using (var graphics1 = progressBarSAT.CreateGraphics())
                    {
                        string textToPrint = "Descargando XML";

                        Brush brush = new SolidBrush(Color.Black);

                        StringFormat format = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center };

                        Font font = new Font("Arial", 7, FontStyle.Bold);

                        graphics1.DrawString(textToPrint, font, brush, progressBarSAT.ClientRectangle, format);

                        // Clean up temp variables
                        brush.Dispose();
                        format.Dispose();
                        font.Dispose();
                    }

                    // Comprbar si el progress Bar de ha terminado
                    // Propiedad Text de ProgressBar
                    using (var graphics2 = progressBarSAT.CreateGraphics())
                    {
                        // Example: Minimum 1, Maximum 5, Value 3 gives (3-1)/(5-1)*100 = 50%. A
                        // single item makes Maximum equal Minimum, which shows 100.
                        var percentage = progressBarSAT.Maximum == progressBarSAT.Minimum ? 100 :
                          ((double)(progressBarSAT.Value - progressBarSAT.Minimum) /
                          (double)(progressBarSAT.Maximum - progressBarSAT.Minimum)) * 100;

                        var percentageText = progressBarSAT.Value.ToString() + " de " + progressBarSAT.Maximum.ToString() + " " + ((int)percentage).ToString() + "%";

                        graphics2.DrawString(percentageText, SystemFonts.DefaultFont, Brushes.Black, new PointF
                        {
                            X = progressBarSAT.Width / 2 - graphics2.MeasureString(percentageText, SystemFonts.DefaultFont).Width / 2,
                            Y = progressBarSAT.Height / 2 - graphics2.MeasureString(percentageText, SystemFonts.DefaultFont).Height / 2
                        });
                    }

                    // The summary is shown only when the final item is reached. An exception
                    // partway through the batch skips it.
                    if (progressBarSAT.Value ==  progressBarSAT.Maximum){
                        progressBarSAT.Visible = false;
                        string mensajeFinalDescarga = "";
                        // Both counters are zero when every folio was already stored and nothing
                        // was downloaded.
                        if (countXmlValid == 0 && countXmlInValid == 0)
                        {
                            mensajeFinalDescarga = "Los XML ya fueron descargados";
                            
                        }
                        else if (countXmlValid > 0)
                        {
                            mensajeFinalDescarga = "Se descargaron " + countXmlValid.ToString() + " XML correctamente";
                        }

                        if (countXmlInValid > 0 )
                        {
                            mensajeFinalDescarga = mensajeFinalDescarga + "\n" + " La sesión con el SAT se perdio y no se dercagaron correctamente " + countXmlInValid.ToString() + " XML";
                        }
                        MessageBox.Show(mensajeFinalDescarga);
                    }
                }
            }
        }

        /// <summary>
        /// Se preparan los valores del ProgressBar en el evento descarga de los XML
        /// </summary>
        /// <param name="maxProgress">Usa el número de objetos en la descarga que coincide con los botones presionados</param>
        private void InitProgressBarSAT(int maxProgress)
        {
            // Setting Minimum before Maximum and then Value keeps Value within range even when the
            // previous batch was larger. maxProgress is at least 1 here, because the list has
            // items.
            progressBarSAT.Visible = true;
            progressBarSAT.Minimum = 1;
            progressBarSAT.Maximum = maxProgress;
            progressBarSAT.Value = 1;
            progressBarSAT.Step = 1;
        }

        //Método para cargar el script
        public void LoadScriptFile()
        {
            // Requires a loaded document that has a head element, otherwise the index throws.
            HtmlElement head = this.mainBrowserSAT.Document.GetElementsByTagName("head")[0];
            HtmlElement scriptEl = this.mainBrowserSAT.Document.CreateElement("script");
            IHTMLScriptElement element = (IHTMLScriptElement)scriptEl.DomElement;
            // Reads the script from the embedded resource DescargaSAT.Script.Script.js; stream is
            // null if the resource name does not match.
            element.text = ScriptJS();
            head.AppendChild(scriptEl);
        }

        private string ScriptJS()
        {
            //Using the executing assembly as the source
            var _assembly = Assembly.GetExecutingAssembly();
            string filename = "Script.js";
            string myJs = "";
            //Creating the stream
            using (Stream stream = _assembly.GetManifestResourceStream("DescargaSAT.Script." + filename))
            {
                //Reading the JS as a stream
                using (StreamReader reader = new StreamReader(stream))
                {
                    myJs = reader.ReadToEnd();
                }
            }
            return myJs;
        }

        /// <summary>
        /// Navega al portal del SAT
        /// </summary>
        public void LoadSAT()
        {
            // UrlService del SAT
            string urlSAT = "https://portalcfdi.facturaelectronica.sat.gob.mx/";

            // Se carga el portal en el WebBrowser
            mainBrowserSAT.Navigate(new System.Uri(urlSAT));

            // Refresh right after Navigate may reload the page that was current before, not the
            // new URL.
            mainBrowserSAT.Refresh();

        }

        
        /// <summary>
        /// Opens or creates a LiteDB file named after the authenticated RFC in that RFC's root
        /// folder. Each call inserts a new document, even when the folio already exists.
        /// </summary>
        private void GenerateRecordSAT(SatXml ObjSat) { 

            string RutaRecords = ObjSat.RutaRaiz + ObjSat.RfcAutenticado + ".db";
            // Create a new database (or open an existing one)
            using (var db = new LiteDatabase(RutaRecords))
            {
                // Get a collection (or create, if doesn't exist)
                var col = db.GetCollection<SatXml>("satxmls");

                // Insert new document (Id will be auto-incremented)
                col.Insert(ObjSat);
            }
        }
        
        /// <summary>
        /// Busca el Folio Fiscar dentro del registro de LiteDB
        /// </summary>
        /// <param name="ObjSat">Objeto de tipo SatXml</param>
        /// <returns>True si el objeto existe, False si el objeto no existe o puede alojar n registros</returns>
        private bool FindFolioFiscalSAT(SatXml ObjSat)
        {

            return ObjSat.FindByFolioFiscal();
       }

        private void FindByFolioFiscalAndEstadodelComprobante(SatXml ObjSat)
        {
            if (ObjSat.FindByFolioFiscalAndEstadodelComprobante()) {   
                ObjSat.DeleteByFolioFiscal();
            }
        }

        /// <summary>
        /// Se valida si la ruta especificada existe en la ruta el el amachiano de dercarga de los XML del SAT
        /// </summary>
        /// <param name="path">Ruta de descarga desde el archivo de configuración del servicio</param>
        public void IfNotExistsCreateFolderSAT(string path)
        {
            // An empty path only produces a message, and processing continues anyway.
            if (string.IsNullOrEmpty(path))
            {
                MessageBox.Show("El archivo de configuración no cuenta con una ruta");
            }
            else if (Directory.Exists(path))
            {
                return;
            }
  
        }

        
        /// <summary>
        /// Se descarga los archivos enviados al metodo y si recod es true los guarda en la base de datos
        /// </summary>
        /// <param name="ObjSat">Objeto de tipo SatXml</param>
        /// <param name="myWebClient">Web Client Cliente de tipo WebClient</param>
        /// <param name="record">Booleano de tipo true or false</param>
        private void DownloadXmlSAT(SatXml ObjSat, WebClient myWebClient, bool record)
        {
            // Se genera la URL para descargar el XML, es la UrlService del SAT + parametros
            string url = "https://portalcfdi.facturaelectronica.sat.gob.mx/RecuperaCfdi.aspx?Datos=" + ObjSat.UrlXml;

            // Se construye la ruta dnde se guargara el XML descargado a partir de los parámetros establecidos
            string xmlPath = ObjSat.RutaRaiz + ObjSat.EmitidasRecibidas + "\\" + ObjSat.FolioFiscal + ".xml";

            // Se manda el String que representa el XML a al validador
            string xmlString = "";
            try
            {
                xmlString = myWebClient.DownloadString(url);
            }
            catch (WebException)
            {
                // A network error or an HTTP error status leaves the text empty, so the item is
                // recorded as invalid and the batch goes on.
            }

            // When the response is not XML, usually a login page after the session expired, the
            // text "ErrorXml" is stored in its place and counted as invalid.
            if (!IsValidXml(xmlString))
            {
                xmlString = "ErrorXml";
                countXmlInValid++;
            }
            else
            {
                countXmlValid++;
            }

            // Se asigna el String que representa el XML a la propiedad de Xml en el objeto SatXml
            ObjSat.Xml = xmlString;

            if (record == true)
            {
                string empresaRFC = "";
                // When several companies share an RFC, the last one wins. If none matches, an
                // empty company is recorded.
                foreach (Dictionary<string, string> empresa in GlobalVar.GlobalEmpresas)
                {

                    if (empresa["RFC"] == ObjSat.RfcAutenticado.ToString())
                    {
                        empresaRFC = empresa["Empresa"];
                    }
                }

                // Se guarda el registro del XML descargado en la tabla XML_SAT de Lantero
                ObjSat.InsertSatXml(empresaRFC);
            }

        }

        // Método para validarxml
        public bool IsValidXml(string text)
        {
            try
            {
                System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
                // With a null resolver, external DTDs and entities are not fetched while parsing
                // the downloaded text.
                xdoc.XmlResolver = null;

                xdoc.LoadXml(text);
                return true;
            }
            catch (Exception ex)
            {
                // El texto no es un XML válido
                return false;
            }
        }


        // Parte para tener acceso a la variable Get(Document.Url); para inicalizar webclient

        /// <summary>
        /// Obtiene las cookies, incluidas las HttpOnly, que el WebBrowser tiene para la url
        /// </summary>
        /// <param name="uri">A class that every valid URI implements</param>
        /// <returns>The cookies for the url</returns>
        public static string GetUriCookieContainer(Uri  uri)
        {
            // First call with an 8192-character buffer. On success it is called again using the
            // size the first call returned, which is enough to hold every cookie.
            var datasize = InternetCookieHttponly;
            var cookieData = new StringBuilder(datasize);

            if (InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
            {
                cookieData = new StringBuilder(datasize);
                if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
                    return null;
                if (cookieData.Length > 0)
                    return cookieData.ToString();
            }
            // Also returned when the first call fails, for example when no cookies exist, so the
            // caller gets an empty Cookie header.
            return string.Empty;
        }

        /// <summary> 
        /// It gets the cookies for the given URL into cookieData
        /// </summary> 
        /// <returns>True if the cookies were obtained.</returns> 
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool InternetGetCookieEx(
            string url,
            string cookieName,
            StringBuilder cookieData,
            ref int size,
            Int32 dwFlags,
            IntPtr lpReserved);

        public void Get500MoreXML()
        {
            MessageBox.Show("Estas por descargast mas de 500 XML");
        }
    }
}
