using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using DescargaSAT.Properties;
using Newtonsoft.Json;
using LiteDB;


namespace DescargaSAT.BI
{
    class ControlsPortalSAT
    {
        private Form formMaster;
        private GroupBox groupBoxSAT;
        private PictureBox pictureBoxDescargaXml;
        private PictureBox pictureBoxDescargamMas500Xml;
        private LoadXmlSat loadXmlSatObj;
        private ProgressBar progressBarXmlSAT;
        private System.Timers.Timer aTimer;

        public WebBrowser webBrowserSat;

        /// <summary>
        /// Crea el control de Portal SAT
        /// </summary>
        /// <param name="formM">Formulario</param>
        /// <param name="groupSAT">Grupo al que pertenecera los controles</param>
        public ControlsPortalSAT(Form formM, GroupBox groupSAT)
        {
            this.formMaster = formM;
            this.groupBoxSAT = groupSAT;
        }

        /// <summary>
        /// Se inical el control de Portal SAT con botones, GroupBox y WebBrowser
        /// </summary>
        public void InitializeControlsPortalSAT()
        {
            //Se seleciona el taño del grupo
            groupBoxSAT.Size = new System.Drawing.Size(1114, 540);
         
            //Se crea el ProgressBar
            progressBarXmlSAT = new ProgressBar();
            
            //Se crea il boton de DescargarXML
            pictureBoxDescargaXml = new System.Windows.Forms.PictureBox();
            
            //Se crea el boton de descarga de mas de 500 XML
            pictureBoxDescargamMas500Xml = new System.Windows.Forms.PictureBox();
    
            //Se crea el control WebBrowser que interactua con el SAT
            webBrowserSat = new System.Windows.Forms.WebBrowser();

            // 
            // pictureBoxDescargaXml
            // 
            pictureBoxDescargaXml.BackColor = Color.Transparent;
            pictureBoxDescargaXml.BackgroundImage = Resources.descargaXML;
            pictureBoxDescargaXml.Cursor = Cursors.Hand;
            pictureBoxDescargaXml.Location = new System.Drawing.Point(960, 665);
            pictureBoxDescargaXml.Name = "pictureBoxDescargaXml";
            pictureBoxDescargaXml.Size = new System.Drawing.Size(163, 49);
            pictureBoxDescargaXml.TabIndex = 7;
            pictureBoxDescargaXml.TabStop = false;
            pictureBoxDescargaXml.Click += new System.EventHandler(buttonDescargaXml_Click);

            // 
            // progressBarXmlSAT
            // 
            progressBarXmlSAT.BackColor = SystemColors.Highlight;
            progressBarXmlSAT.Location = new System.Drawing.Point(12, 675);
            progressBarXmlSAT.Minimum = 1;
            progressBarXmlSAT.Name = "progressBarXmlSAT";
            progressBarXmlSAT.Size = new System.Drawing.Size(757, 36);
            progressBarXmlSAT.Style = ProgressBarStyle.Continuous;
            progressBarXmlSAT.TabIndex = 4;
            progressBarXmlSAT.Value = 1;
            progressBarXmlSAT.Visible = false;

            //
            // pictureBoxDescargamMas500Xml
            //
            pictureBoxDescargamMas500Xml.BackColor = Color.Transparent;
            pictureBoxDescargamMas500Xml.Cursor = Cursors.Hand;
            pictureBoxDescargamMas500Xml.Location = new Point(785, 664);
            pictureBoxDescargamMas500Xml.Name = "pictureBoxDescarga500Xml";
            pictureBoxDescargamMas500Xml.Size = new System.Drawing.Size(163, 56);
            pictureBoxDescargamMas500Xml.TabIndex = 8;
            pictureBoxDescargamMas500Xml.TabStop = false;
            pictureBoxDescargamMas500Xml.Click += new EventHandler(buttonDescargaMas500Xml_Click);

            // 
            // webBrowserSat
            // 
            webBrowserSat.Dock = DockStyle.Fill;
            webBrowserSat.Location = new System.Drawing.Point(3, 16);
            webBrowserSat.MinimumSize = new System.Drawing.Size(20, 20);
            webBrowserSat.Name = "webBrowserSat";
            webBrowserSat.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowserSat_DocumentCompleted);
            // 
            // webBrowserSat.StatusTextChanged
            //
            webBrowserSat.StatusTextChanged += new EventHandler(webBrowserSat_StatusTextChanged);
            webBrowserSat.Size = new System.Drawing.Size(974, 529);
            webBrowserSat.TabIndex = 0;
            // Navigating here raises DocumentCompleted, which injects the script that the download
            // button depends on.
            webBrowserSat.Navigate("https://portalcfdi.facturaelectronica.sat.gob.mx");

            //
            //Se agregan los controles a los respectivos contenedores
            formMaster.Controls.Add(this.progressBarXmlSAT);
            // Only the browser goes into the group box; the progress bar and both buttons are
            // added to the form itself, at coordinates outside the group's 540-pixel height.
            groupBoxSAT.Controls.Add(this.webBrowserSat);
            formMaster.Controls.Add(pictureBoxDescargaXml);
            formMaster.Controls.Add(pictureBoxDescargamMas500Xml);
            groupBoxSAT.ResumeLayout(false);
            formMaster.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDescargaXml)).EndInit();
        }

        /// <summary>
        ///     StatusTextChanged - Event Handler para el evento StatusTextChanged que el control
        ///     WebBrowser proporciona. Lee el nuevo texto de estado y lo compara con "Finalizado"
        ///     cuando la descarga de mas de 500 XML esta activa.
        /// </summary>
        private void webBrowserSat_StatusTextChanged(object sender, EventArgs e)
        {
            // This handler is wired only to webBrowserSat, so the sender is always a WebBrowser.
            WebBrowser docBrowser = (WebBrowser)sender;
            string str = docBrowser.StatusText;
            if (loadXmlSatObj != null && loadXmlSatObj.flagLoad500 == true)
            {
                if (str == "Finalizado")
                {
                }
            }
        }

        /// <summary>
        /// This runs on a timer thread, not the UI thread. It presses Enter once while flagLoad500
        /// is set, then stops the timer and clears both the flag and the timer reference, so it
        /// fires only once.
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            if (loadXmlSatObj.flagLoad500 == true) {
                SendKeys.SendWait("{Enter}");
                aTimer.Enabled = false;
                loadXmlSatObj.flagLoad500 = false;
                aTimer = null;
            }
        }
        //Evento al que se le asigna el cargado de los archivos js y css
        private void webBrowserSat_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            
            // DocumentCompleted fires for every page and frame that loads, so each time the script
            // is injected again and loadXmlSatObj is replaced with a new one holding zeroed
            // counters.
            loadXmlSatObj = new LoadXmlSat(webBrowserSat, progressBarXmlSAT);
            loadXmlSatObj.LoadScriptFile();
        }

        //Evento que ejecuta la función del script cargado en el portal
        private void buttonDescargaXml_Click(object sender, EventArgs e)
        {
            object[] objectParams = GetRfcEmpresas();
            // This calls a function from the injected script and passes it every company RFC. It
            // needs the script to be loaded already, otherwise InvokeScript finds no function;
            // before any page has loaded there is no document and nothing is called.
            webBrowserSat.Document?.InvokeScript("clickLoad500XmlSat", objectParams);
        }

        private void buttonDescargaMas500Xml_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Joins every non-empty RFC with a trailing "|-|" separator, so two companies give
        /// "AAA|-|BBB|-|". The result is wrapped as the single argument for InvokeScript. This
        /// throws if GlobalEmpresas is null or if an entry has no "RFC" key.
        /// </summary>
        private object[] GetRfcEmpresas()
        {
            string stringRfcs = "";
            foreach (Dictionary<string, string> rfcEmpresa in GlobalVar.GlobalEmpresas)
            {
                if (!string.IsNullOrEmpty(rfcEmpresa["RFC"]))
                {
                    stringRfcs += rfcEmpresa["RFC"];
                    stringRfcs += "|-|";
                }
            }
            return new object[] { stringRfcs };
        }

        /// <summary>
        /// Se recibe el JSON con los XML que va a validar y procesar para descargarse
        /// </summary>
        /// <param name="stringJson">JSON que se recibe con los objetos de tipo XML a consultar</param>
        public void ValidateAndDownloadRecordsSAT(string stringJson)
        {
            
            //Se envia el JSON con los paramtros deserializados a la clase de procesado de los XML
            loadXmlSatObj.ValidateAndGenerateRecordsSAT(stringJson);
        }

        /// <summary>
        /// Elimina los controles del portal existente, para actualizarlos con la nueva sesión
        /// </summary>
        public void removeControlsPortal()
        {
            //Se elimina la propiedad de visible del WebBrowser
            webBrowserSat.Visible = false;

            //Se elimina la propiedad de visible del boton que descarga los XML
            pictureBoxDescargaXml.Visible = false;

            //Se elimina la propiedad de visible del ProgressBar que indica la descarga de los XML
            progressBarXmlSAT.Visible = false;

            //Se elimina la propiedad de visible del boton que descarga los XML mayores a los 500 registros
            pictureBoxDescargamMas500Xml.Visible = false;

            // The progress bar and both buttons were added to formMaster, not to the group box, so
            // these Remove calls do not detach them; they are only hidden and then disposed.
            this.groupBoxSAT.Controls.Remove(this.progressBarXmlSAT);
            progressBarXmlSAT.Dispose();

            this.groupBoxSAT.Controls.Remove(this.pictureBoxDescargaXml);
            pictureBoxDescargaXml.Dispose();

            this.groupBoxSAT.Controls.Remove(this.pictureBoxDescargamMas500Xml);
            pictureBoxDescargamMas500Xml.Dispose();

            // This removes the browser from the group box, and then it is disposed.
            this.groupBoxSAT.Controls.Clear();
            webBrowserSat.Dispose();
        }

        /// <summary>
        /// Rebuilds just the browser. Unlike InitializeControlsPortalSAT, it does not hook
        /// StatusTextChanged.
        /// </summary>
        private void generateWebBrowser()
        {
            //Se crea el control WebBrowser que interactua con el SAT
            webBrowserSat = new System.Windows.Forms.WebBrowser();

            // 
            // webBrowserSat
            // 
            webBrowserSat.Dock = DockStyle.Fill;
            webBrowserSat.Location = new System.Drawing.Point(3, 16);
            webBrowserSat.MinimumSize = new System.Drawing.Size(20, 20);
            webBrowserSat.Name = "webBrowserSat";
            webBrowserSat.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowserSat_DocumentCompleted);
            webBrowserSat.Size = new System.Drawing.Size(974, 529);
            webBrowserSat.TabIndex = 0;
            webBrowserSat.Navigate("https://portalcfdi.facturaelectronica.sat.gob.mx");

            //
            //Se agregan los controles a los respectivos contenedores
            groupBoxSAT.Controls.Add(this.webBrowserSat);
        }
    }
}
