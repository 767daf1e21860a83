/*
 * Builds and drives a Windows Forms view for XML records inside a host group box: filter controls
 * at the top, a results grid, a column of totalizer labels, and detail tabs below.
 * InitializeControlsAdministracion creates and wires the controls and must run before anything
 * else. Filter changes call BuscarXmlAdmin. It packs the filter values into a dictionary, fetches
 * records through AdministracionXml or SatXml, writes the totals and rebinds the grid through
 * updateDataGridDataSource. Selecting a row fetches that record again by folio and parses its XML
 * into a tree view and a concepts grid. The export, download and selection handlers share
 * SatXmlObj and the latest AdministracionXml.
 */
namespace DescargaSAT.BI
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Linq;
    using System.Xml;
    using System.IO;
    using System.Drawing;

    /// <summary>
    /// Holds the host form and group box plus every control it creates. No control exists until
    /// InitializeControlsAdministracion runs, so the handlers below assume that method has already
    /// been called.
    /// </summary>
    class ControlsAdministracion
    {
        /// <summary>
        /// Host form; it receives only panel3, while all other controls built here go into
        /// groupBoxSAT.
        /// </summary>
        Form formMaster;
        GroupBox groupBoxSAT;

        /// <summary>
        /// Replaced by a new instance on each BuscarXmlAdmin call and stays null until the first
        /// search. The export, sync and selection handlers use whichever instance the last search
        /// left.
        /// </summary>
        AdministracionXml administracionXml;
        /// <summary>
        /// Records currently shown in dataGridViewXmlsSat. The grid's DataSource is set to this
        /// same list, so the count in the export prompt is the count of bound rows.
        /// </summary>
        List<SatXml> SatXmlObj;
        PictureBox pictureBoxExportarXML;
        DataGridView dataGridViewXmlsSat;

        Panel panel2;
        Button buttonBuscarXML;
        TextBox textBoxUUID;
        Label label5;
        ComboBox comboBoxEdoComprobante;
        Label label1;
        ComboBox comboBoxEfectoComprobante;
        Label label8;
        TextBox textBoxRfcEmisorReceptor;
        Label label7;
        DateTimePicker dateTimePickerFechaFinal;
        Label label4;
        DateTimePicker dateTimePickerFechaInicial;
        Label label3;
        Label label2;
        ComboBox comboBoxEmitidasRecibidas;
        Panel panelTotalizadores;
        Panel panel5;
        Label labelXmlCanceladas;
        Panel panel4;
        Label labelTotalXml;
        Panel panel1;
        Label label6;
        Panel panel3;
        Panel panel6;
        Label labelXMLVigentes;
        Panel panel8;
        Label labelXMLEgresos;
        Panel panel7;
        Label labelXMLIngresos;
        Label labelEmpresasRfc;
        ComboBox comboEmpresasRfc;
        /// <summary>
        /// Becomes true the first time a company other than the placeholder is chosen and is not
        /// reset anywhere in this class. Until then the Estado and Efecto combo boxes change
        /// without searching, which also keeps their initial SelectedIndex assignment from starting
        /// a search.
        /// </summary>
        bool flagBuscar = false;
        TabControl tabControlDetalleXML;
        TabPage tabPageConceptos;
        TabPage tabPageImpuestos;
        TabPage tabPageVerXml;
        DataGridView dataGridViewConceptos;
        DataGridView dataGridViewImpuestosR;
        DataGridView dataGridViewImpuestosT;
        TreeView treeViewVerXml;
        Label labelT;
        Label labelR;
        ProgressBar progressBarSat;

        /// <summary>
        /// Cell under the last right-click in the main grid, recorded by
        /// dataGridViewXmlsSat_MouseDown and read by ShortMenuXmlClick. It stays set across later
        /// searches until another right-click on a cell replaces it.
        /// </summary>
        DataGridViewCell clickedCell;

        /// <summary>
        /// Only stores the host form and group box; the controls are built later by
        /// InitializeControlsAdministracion, which the caller has to invoke before the group box
        /// shows anything.
        /// </summary>
        public ControlsAdministracion(Form formM, GroupBox groupSAT)
        {
            formMaster   = formM;
            groupBoxSAT = groupSAT;
        }

        /// <summary>
        /// Creates, positions and wires the controls, then adds them to groupBoxSAT and panel3 to
        /// formMaster. Several handlers are attached before their control's initial value is set,
        /// so they run once during this method. As traced below, each of those first runs ends
        /// without starting a search.
        /// </summary>
        public void InitializeControlsAdministracion()
        {
            this.tabControlDetalleXML = new System.Windows.Forms.TabControl();
            this.tabPageConceptos = new System.Windows.Forms.TabPage();
            this.tabPageImpuestos = new System.Windows.Forms.TabPage();
            this.tabPageVerXml = new System.Windows.Forms.TabPage();
            this.dataGridViewConceptos = new System.Windows.Forms.DataGridView();
            this.dataGridViewImpuestosR = new System.Windows.Forms.DataGridView();
            this.dataGridViewImpuestosT = new System.Windows.Forms.DataGridView();
            this.treeViewVerXml = new System.Windows.Forms.TreeView();
            this.labelT = new System.Windows.Forms.Label();
            this.labelR = new System.Windows.Forms.Label();
            this.progressBarSat = new System.Windows.Forms.ProgressBar();
            this.pictureBoxExportarXML = new System.Windows.Forms.PictureBox();

            //------- DataGridView detalles XML --------------
            this.dataGridViewXmlsSat = new System.Windows.Forms.DataGridView();
            this.panel2 = new System.Windows.Forms.Panel();
            this.buttonBuscarXML = new System.Windows.Forms.Button();
            this.textBoxUUID = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.comboBoxEdoComprobante = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxEfectoComprobante = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.textBoxRfcEmisorReceptor = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.dateTimePickerFechaFinal = new System.Windows.Forms.DateTimePicker();
            this.label4 = new System.Windows.Forms.Label();
            this.dateTimePickerFechaInicial = new System.Windows.Forms.DateTimePicker();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBoxEmitidasRecibidas = new System.Windows.Forms.ComboBox();
            this.panelTotalizadores = new System.Windows.Forms.Panel();
            this.panel8 = new System.Windows.Forms.Panel();
            this.labelXMLEgresos = new System.Windows.Forms.Label();
            this.panel7 = new System.Windows.Forms.Panel();
            this.labelXMLIngresos = new System.Windows.Forms.Label();
            this.panel6 = new System.Windows.Forms.Panel();
            this.labelXMLVigentes = new System.Windows.Forms.Label();
            this.panel5 = new System.Windows.Forms.Panel();
            this.labelXmlCanceladas = new System.Windows.Forms.Label();
            this.panel4 = new System.Windows.Forms.Panel();
            this.labelTotalXml = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label6 = new System.Windows.Forms.Label();
            this.labelEmpresasRfc = new System.Windows.Forms.Label();
            this.comboEmpresasRfc = new System.Windows.Forms.ComboBox();
            this.panel3 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxExportarXML)).BeginInit();
            //------- DataGridView detalles XML --------------
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewXmlsSat)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewConceptos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewImpuestosR)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewImpuestosT)).BeginInit();
            // Suspending layout while children and sizes are set avoids a layout pass for every
            // Location or Size assignment; the ResumeLayout calls near the end let layout run
            // again.
            this.panel2.SuspendLayout();
            this.panelTotalizadores.SuspendLayout();
            this.panel8.SuspendLayout();
            this.panel7.SuspendLayout();
            this.panel6.SuspendLayout();
            this.panel5.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tabControlDetalleXML.SuspendLayout();
            this.tabPageConceptos.SuspendLayout();
            this.tabPageImpuestos.SuspendLayout();
            this.tabPageVerXml.SuspendLayout();
            //
            // groupBoxSAT
            
            this.groupBoxSAT.Controls.Add(this.pictureBoxExportarXML);
            this.groupBoxSAT.Controls.Add(this.progressBarSat);
            //------- DataGridView detalles XML --------------
            this.groupBoxSAT.Controls.Add(dataGridViewXmlsSat);
            this.groupBoxSAT.Controls.Add(this.panel2);
            this.groupBoxSAT.Controls.Add(this.panelTotalizadores);
            // The group box stacks its children in the order added, earliest in front, so the main
            // grid sits in front of this tab control. At 453 pixels tall the grid covers the tabs,
            // and shrinking it to 253 reveals them.
            this.groupBoxSAT.Controls.Add(this.tabControlDetalleXML);
            // 
            // tabControlDetalleXML
            //
            this.tabControlDetalleXML.Controls.Add(this.tabPageConceptos);
            this.tabControlDetalleXML.Controls.Add(this.tabPageVerXml);
            // The tabs span y = 393 to 393 + 193 = 586, the same bottom edge as the main grid at
            // full height (133 + 453 = 586). At 253 pixels the grid ends at 386, just above the
            // tabs.
            this.tabControlDetalleXML.Location = new System.Drawing.Point(7, 393);
            this.tabControlDetalleXML.Name = "tabControlDetalleXML";
            this.tabControlDetalleXML.SelectedIndex = 0;
            this.tabControlDetalleXML.Size = new System.Drawing.Size(892, 193);
            this.tabControlDetalleXML.TabIndex = 0;
            // 
            // tabPageConceptos
            // 
            this.tabPageConceptos.Controls.Add(this.dataGridViewConceptos);
            this.tabPageConceptos.Location = new System.Drawing.Point(4, 22);
            this.tabPageConceptos.Name = "tabPageConceptos";
            this.tabPageConceptos.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageConceptos.Size = new System.Drawing.Size(884, 167);
            this.tabPageConceptos.TabIndex = 0;
            this.tabPageConceptos.Text = "Conceptos";
            this.tabPageConceptos.UseVisualStyleBackColor = true;
            // 
            // tabPageImpuestos
            // 
            this.tabPageImpuestos.Controls.Add(this.labelT);
            this.tabPageImpuestos.Controls.Add(this.labelR);
            this.tabPageImpuestos.Controls.Add(this.dataGridViewImpuestosR);
            this.tabPageImpuestos.Controls.Add(this.dataGridViewImpuestosT);
            this.tabPageImpuestos.Location = new System.Drawing.Point(4, 22);
            this.tabPageImpuestos.Name = "tabPageImpuestos";
            this.tabPageImpuestos.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageImpuestos.Size = new System.Drawing.Size(884, 167);
            this.tabPageImpuestos.TabIndex = 1;
            this.tabPageImpuestos.Text = "Impuestos";
            this.tabPageImpuestos.UseVisualStyleBackColor = true;

            this.tabPageVerXml.Controls.Add(this.treeViewVerXml);
            this.tabPageVerXml.Location = new System.Drawing.Point(4, 22);
            this.tabPageVerXml.Name = "tabPageVerXml";
            this.tabPageVerXml.Size = new System.Drawing.Size(884, 167);
            this.tabPageVerXml.TabIndex = 2;
            this.tabPageVerXml.Text = "Ver XML";
            this.tabPageVerXml.UseVisualStyleBackColor = true;
            // 
            // treeViewVerXml
            // 
            this.treeViewVerXml.Location = new System.Drawing.Point(3, 5);
            this.treeViewVerXml.Name = "treeViewVerXml";
            this.treeViewVerXml.Size = new System.Drawing.Size(878, 159);
            this.treeViewVerXml.TabIndex = 0;
            // 
            // labelT
            // 
            this.labelT.AutoSize = true;
            this.labelT.Location = new System.Drawing.Point(190, 12);
            this.labelT.Name = "label1";
            this.labelT.Size = new System.Drawing.Size(65, 13);
            this.labelT.TabIndex = 3;
            this.labelT.Text = "Trasladados";
            // 
            // labelR
            // 
            this.labelR.AutoSize = true;
            this.labelR.Location = new System.Drawing.Point(624, 12);
            this.labelR.Name = "label2";
            this.labelR.Size = new System.Drawing.Size(55, 13);
            this.labelR.TabIndex = 4;
            this.labelR.Text = "Retenidos";
            // 
            // dataGridViewConceptos
            //
            this.dataGridViewConceptos.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewConceptos.Location = new System.Drawing.Point(6, 6);
            this.dataGridViewConceptos.Name = "dataGridViewConceptos";
            this.dataGridViewConceptos.Size = new System.Drawing.Size(872, 155);
            this.dataGridViewConceptos.TabIndex = 0;
            // 
            // dataGridViewImpuestosR
            // 
            this.dataGridViewImpuestosR.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewImpuestosR.Location = new System.Drawing.Point(445, 31);
            this.dataGridViewImpuestosR.Name = "dataGridViewImpuestosR";
            this.dataGridViewImpuestosR.Size = new System.Drawing.Size(435, 130);
            this.dataGridViewImpuestosR.TabIndex = 2;
            // 
            // dataGridViewImpuestosT
            // 
            this.dataGridViewImpuestosT.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewImpuestosT.Location = new System.Drawing.Point(6, 31);
            this.dataGridViewImpuestosT.Name = "dataGridViewImpuestosT";
            this.dataGridViewImpuestosT.Size = new System.Drawing.Size(435, 130);
            this.dataGridViewImpuestosT.TabIndex = 1;

            //
            //pictureBoxExportarXML
            // 
            this.pictureBoxExportarXML.BackgroundImage = global::DescargaSAT.Properties.Resources.application_vnd_ms_excel_48;
            this.pictureBoxExportarXML.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBoxExportarXML.Location = new System.Drawing.Point(919, 19);
            this.pictureBoxExportarXML.Name = "pictureBoxExportarXML";
            this.pictureBoxExportarXML.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Normal;
            this.pictureBoxExportarXML.Height = 48;
            this.pictureBoxExportarXML.Width = 48;
            this.pictureBoxExportarXML.TabIndex = 3;
            this.pictureBoxExportarXML.TabStop = false;
            // Export stays disabled until updateDataGridDataSource binds a non-empty result, so
            // pictureBoxExportarXML_Click can only fire after a search has set administracionXml
            // and SatXmlObj.
            this.pictureBoxExportarXML.Enabled = false;
            this.pictureBoxExportarXML.Click += new System.EventHandler(this.pictureBoxExportarXML_Click);

            // 
            // progressBarXmlSat
            // 
            this.progressBarSat.BackColor = System.Drawing.SystemColors.Highlight;
            this.progressBarSat.Location = new System.Drawing.Point(919, 75);
            // The bar starts hidden at its minimum of 1. It is handed to each new
            // AdministracionXml in BuscarXmlAdmin, and nothing else in this class shows or moves
            // it.
            this.progressBarSat.Minimum = 1;
            this.progressBarSat.Name = "progressBarXmlSat";
            this.progressBarSat.Size = new System.Drawing.Size(185, 36);
            this.progressBarSat.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBarSat.TabIndex = 4;
            this.progressBarSat.Value = 1;
            this.progressBarSat.Visible = false;

            // 
            // dataGridViewXmlsSat
            // 
            this.dataGridViewXmlsSat.AllowUserToAddRows = false;
            this.dataGridViewXmlsSat.AllowUserToDeleteRows = false;
            this.dataGridViewXmlsSat.AllowUserToOrderColumns = true;
            // Alternating rows get a plain white background. Rows marked red by
            // RowsColorXmlInvalid set their own row DefaultCellStyle, which takes precedence over
            // this alternating style.
            DataGridViewCellStyle alternatingRowsStyle = new DataGridViewCellStyle();
            alternatingRowsStyle.BackColor = Color.White;
            this.dataGridViewXmlsSat.AlternatingRowsDefaultCellStyle = alternatingRowsStyle;
            this.dataGridViewXmlsSat.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            // Users cannot add or delete rows, and cells are read-only, so the grid shows
            // SatXmlObj exactly as bound. Users may still reorder columns, which changes display
            // order but not the column indices used in updateDataGridDataSource.
            this.dataGridViewXmlsSat.Location = new System.Drawing.Point(6, 133);
            this.dataGridViewXmlsSat.Name = "dataGridViewXmlsSat";
            this.dataGridViewXmlsSat.ReadOnly = true;
            this.dataGridViewXmlsSat.Size = new System.Drawing.Size(895, 453);
            this.dataGridViewXmlsSat.TabIndex = 2;

            // The same handler serves both CellContentClick and CellClick, so a click anywhere in
            // a cell, not only on its content, marks the whole row selected.
            this.dataGridViewXmlsSat.CellContentClick +=
            new System.Windows.Forms.DataGridViewCellEventHandler(

            this.dataGridViewXmlsSat_CellContentClick);
            // Row selection drives the detail tabs: the handler fetches the selected record and
            // rebuilds the tree and concepts grid from its XML.
            this.dataGridViewXmlsSat.SelectionChanged +=
            new System.EventHandler(this.dataGridViewXmlsSat_SelectionChanged);
            this.dataGridViewXmlsSat.CellClick+=
            new System.Windows.Forms.DataGridViewCellEventHandler(

            this.dataGridViewXmlsSat_CellContentClick);


            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.textBoxUUID);
            this.panel2.Controls.Add(this.label5);
            this.panel2.Controls.Add(this.comboBoxEdoComprobante);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.comboBoxEfectoComprobante);
            this.panel2.Controls.Add(this.label8);
            this.panel2.Controls.Add(this.textBoxRfcEmisorReceptor);
            this.panel2.Controls.Add(this.label7);
            this.panel2.Controls.Add(this.dateTimePickerFechaFinal);
            this.panel2.Controls.Add(this.label4);
            this.panel2.Controls.Add(this.dateTimePickerFechaInicial);
            this.panel2.Controls.Add(this.label3);
            this.panel2.Controls.Add(this.label2);
            this.panel2.Controls.Add(this.comboBoxEmitidasRecibidas);
            this.panel2.Controls.Add(this.labelEmpresasRfc);
            this.panel2.Controls.Add(this.comboEmpresasRfc);
            this.panel2.Location = new System.Drawing.Point(6, 10);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(895, 111);
            this.panel2.TabIndex = 1;
            // 
            // textBoxUUID
            // 
            this.textBoxUUID.BackColor = System.Drawing.SystemColors.InactiveCaption;
            this.textBoxUUID.Location = new System.Drawing.Point(483, 6);
            this.textBoxUUID.Name = "textBoxUUID";
            this.textBoxUUID.Size = new System.Drawing.Size(410, 20);
            this.textBoxUUID.TabIndex = 18;
            // Every keystroke in the folio box reruns BuscarXmlAdmin. While the box holds
            // non-blank text, records are fetched by folio alone.
            this.textBoxUUID.TextChanged += new System.EventHandler(this.textBox_UUIDTextChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(359, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(59, 13);
            this.label5.TabIndex = 17;
            this.label5.Text = "Folio Fiscal";
            // 
            // labelEmpresasRfc
            // 
            this.labelEmpresasRfc.AutoSize = true;
            this.labelEmpresasRfc.Location = new System.Drawing.Point(4, 9);
            this.labelEmpresasRfc.Name = "label5";
            this.labelEmpresasRfc.Size = new System.Drawing.Size(59, 13);
            this.labelEmpresasRfc.TabIndex = 1;
            this.labelEmpresasRfc.Text = "Empresa";
            //
            // comboEmpresasRfc
            //
            this.comboEmpresasRfc.BackColor = System.Drawing.SystemColors.InactiveCaption;
            this.comboEmpresasRfc.FormattingEnabled = true;
            this.comboEmpresasRfc.Location = new System.Drawing.Point(102, 6);
            this.comboEmpresasRfc.Name = "comboEmpresasRfc";
            this.comboEmpresasRfc.Size = new System.Drawing.Size(183, 20);
            this.comboEmpresasRfc.TabIndex = 2;

            //Combo para seleccionar Empresas RFC
            comboEmpresasRfc.Items.Add("Selecciona");
            // Each entry in GlobalVar.GlobalEmpresas needs a "Nombre" key, since the dictionary
            // indexer throws on a missing key. Entries whose name is null or empty are skipped, so
            // a combo index does not map to a list position, and the company is later resolved by
            // its text.
            foreach (Dictionary<string, string> dicEmpresa in GlobalVar.GlobalEmpresas)
            {
                if (!string.IsNullOrEmpty(dicEmpresa["Nombre"]))
                {
                    comboEmpresasRfc.Items.Add(dicEmpresa["Nombre"]);
                }
                
            }
            // The handler is attached before SelectedIndex moves from -1 to 0, so it runs once
            // here; its index check keeps that run from searching.
            comboEmpresasRfc.SelectedIndexChanged += new System.EventHandler(this.comboEmpresasRfc_SelectedIndexChanged);
            comboEmpresasRfc.SelectedIndex = 0;

            // 
            // comboBoxEdoComprobante
            // 
            this.comboBoxEdoComprobante.BackColor = System.Drawing.SystemColors.InactiveCaption;
            this.comboBoxEdoComprobante.FormattingEnabled = true;
            // Item 0 is a placeholder; BuscarXmlAdmin sends an empty string for it, so only
            // Cancelado or Vigente becomes a filter value. The Efecto combo below follows the same
            // rule with Egreso and Ingreso.
            this.comboBoxEdoComprobante.Items.AddRange(new object[] {
            "     -------------------",
            "Cancelado",
            "Vigente"});
            this.comboBoxEdoComprobante.Location = new System.Drawing.Point(483, 79);
            this.comboBoxEdoComprobante.Name = "comboBoxEdoComprobante";
            this.comboBoxEdoComprobante.Size = new System.Drawing.Size(112, 21);
            this.comboBoxEdoComprobante.TabIndex = 16;
            this.comboBoxEdoComprobante.SelectedIndexChanged += new System.EventHandler(this.comboBoxEdoComprobante_SelectedIndexChanged);
            // This first change to index 0 reaches the handler while flagBuscar is still false, so
            // no search starts.
            this.comboBoxEdoComprobante.SelectedIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(358, 82);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(123, 13);
            this.label1.TabIndex = 15;
            this.label1.Text = "Estado del Comprobante";
            // 
            // comboBoxEfectoComprobante
            // 
            this.comboBoxEfectoComprobante.BackColor = System.Drawing.SystemColors.InactiveCaption;
            this.comboBoxEfectoComprobante.FormattingEnabled = true;
            this.comboBoxEfectoComprobante.Items.AddRange(new object[] {
            "     -------------------",
            "Egreso",
            "Ingreso"});
            this.comboBoxEfectoComprobante.Location = new System.Drawing.Point(781, 79);
            this.comboBoxEfectoComprobante.Name = "comboBoxEfectoComprobante";
            this.comboBoxEfectoComprobante.Size = new System.Drawing.Size(112, 21);
            this.comboBoxEfectoComprobante.TabIndex = 14;
            this.comboBoxEfectoComprobante.SelectedIndexChanged += new System.EventHandler(this.comboBoxEfectoComprobante_SelectedIndexChanged);
            this.comboBoxEfectoComprobante.SelectedIndex = 0;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(662, 83);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(120, 13);
            this.label8.TabIndex = 13;
            this.label8.Text = "Efecto del comprobante";
            // 
            // textBoxRfcEmisorReceptor
            // 
            this.textBoxRfcEmisorReceptor.BackColor = System.Drawing.SystemColors.InactiveCaption;
            this.textBoxRfcEmisorReceptor.Location = new System.Drawing.Point(102, 80);
            this.textBoxRfcEmisorReceptor.Name = "textBoxRfcEmisorReceptor";
            this.textBoxRfcEmisorReceptor.Size = new System.Drawing.Size(183, 20);
            this.textBoxRfcEmisorReceptor.TabIndex = 12;
            // Each change reruns BuscarXmlAdmin with no flagBuscar check. The text goes into the
            // parameters as typed, without trimming or case change.
            this.textBoxRfcEmisorReceptor.TextChanged += new System.EventHandler(this.textBox_TextChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(2, 83);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(34, 13);
            this.label7.TabIndex = 11;
            this.label7.Text = "RFC  ";
            // 
            // dateTimePickerFechaFinal
            // 
            this.dateTimePickerFechaFinal.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dateTimePickerFechaFinal.Location = new System.Drawing.Point(781, 43);
            this.dateTimePickerFechaFinal.Name = "dateTimePickerFechaFinal";
            this.dateTimePickerFechaFinal.Size = new System.Drawing.Size(111, 20);
            this.dateTimePickerFechaFinal.TabIndex = 6;
            // Both date pickers start disabled. comboBoxEmitidasRecibidas_SelectedIndexChanged
            // enables them, and it already runs once when this method sets that combo's
            // SelectedIndex to 0 further down.
            this.dateTimePickerFechaFinal.Enabled = false;
            this.dateTimePickerFechaFinal.ValueChanged += new System.EventHandler(this.dateTimePickerFechaFinal_ValueChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(663, 47);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(59, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Fecha final";
            // 
            // dateTimePickerFechaInicial
            // 
            this.dateTimePickerFechaInicial.CalendarMonthBackground = System.Drawing.SystemColors.InactiveCaption;
            this.dateTimePickerFechaInicial.Enabled = false;
            this.dateTimePickerFechaInicial.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dateTimePickerFechaInicial.Location = new System.Drawing.Point(483, 43);
            this.dateTimePickerFechaInicial.Name = "dateTimePickerFechaInicial";
            this.dateTimePickerFechaInicial.Size = new System.Drawing.Size(113, 20);
            this.dateTimePickerFechaInicial.TabIndex = 4;
            // Set before the ValueChanged handler is attached, so giving the default start date
            // does not trigger a search. The end picker keeps its default value, the current date.
            this.dateTimePickerFechaInicial.Value = new System.DateTime(2000, 1, 1, 0, 0, 0, 0);
            // Both pickers share one handler, so a change to either bound reruns BuscarXmlAdmin
            // without the flagBuscar check.
            this.dateTimePickerFechaInicial.ValueChanged += new System.EventHandler(this.dateTimePickerFechaFinal_ValueChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(359, 47);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(66, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Fecha inicial";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(2, 47);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(98, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Emitidas/Recibidas";
            // 
            // comboBoxEmitidasRecibidas
            // 
            this.comboBoxEmitidasRecibidas.BackColor = System.Drawing.SystemColors.InactiveCaption;
            this.comboBoxEmitidasRecibidas.FormattingEnabled = true;
            this.comboBoxEmitidasRecibidas.Items.AddRange(new object[] {
            "Selecciona",
            "Emitidas",
            "Recibidas"});
            this.comboBoxEmitidasRecibidas.Location = new System.Drawing.Point(102, 43);
            this.comboBoxEmitidasRecibidas.Name = "comboBoxEmitidasRecibidas";
            this.comboBoxEmitidasRecibidas.Size = new System.Drawing.Size(183, 21);
            this.comboBoxEmitidasRecibidas.TabIndex = 0;
            this.comboBoxEmitidasRecibidas.SelectedIndexChanged += new System.EventHandler(this.comboBoxEmitidasRecibidas_SelectedIndexChanged);
            // Moving from -1 to 0 runs the handler once: it enables both date pickers, and because
            // the text is "Selecciona", neither search branch runs.
            this.comboBoxEmitidasRecibidas.SelectedIndex = 0;

            // 
            // panelTotalizadores
            // 
            this.panelTotalizadores.BackColor = System.Drawing.Color.Transparent;
            // Each count label sits in its own 178 x 51 panel, stacked at y = 44, 102, 160, 218
            // and 277 below the 31-pixel heading panel. BuscarXmlAdmin and
            // updateDataGridDataSource rewrite these labels with a count and a currency total
            // after each successful fetch.
            this.panelTotalizadores.BackgroundImage = global::DescargaSAT.Properties.Resources.fondo_transparencia2;
            this.panelTotalizadores.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelTotalizadores.Controls.Add(this.panel8);
            this.panelTotalizadores.Controls.Add(this.panel7);
            this.panelTotalizadores.Controls.Add(this.panel6);
            this.panelTotalizadores.Controls.Add(this.panel5);
            this.panelTotalizadores.Controls.Add(this.panel4);
            this.panelTotalizadores.Controls.Add(this.panel1);
            this.panelTotalizadores.ForeColor = System.Drawing.SystemColors.ControlText;
            this.panelTotalizadores.Location = new System.Drawing.Point(919, 133);
            this.panelTotalizadores.Name = "panelTotalizadores";
            this.panelTotalizadores.Size = new System.Drawing.Size(186, 453);
            this.panelTotalizadores.TabIndex = 0;
            // 
            // panel8
            // 
            this.panel8.BackColor = System.Drawing.Color.SteelBlue;
            this.panel8.BackgroundImage = global::DescargaSAT.Properties.Resources.fondo_transparencia2;
            this.panel8.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel8.Controls.Add(this.labelXMLEgresos);
            this.panel8.ForeColor = System.Drawing.SystemColors.ControlText;
            this.panel8.Location = new System.Drawing.Point(3, 277);
            this.panel8.Name = "panel8";
            this.panel8.Size = new System.Drawing.Size(178, 51);
            this.panel8.TabIndex = 6;
            // 
            // labelXMLEgresos
            // 
            this.labelXMLEgresos.AutoSize = true;
            this.labelXMLEgresos.BackColor = System.Drawing.Color.Transparent;
            this.labelXMLEgresos.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelXMLEgresos.Location = new System.Drawing.Point(7, 7);
            this.labelXMLEgresos.Name = "labelXMLEgresos";
            this.labelXMLEgresos.Size = new System.Drawing.Size(91, 15);
            this.labelXMLEgresos.TabIndex = 0;
            this.labelXMLEgresos.Text = "XML Egresos 0";
            // 
            // panel7
            // 
            this.panel7.BackColor = System.Drawing.Color.SteelBlue;
            this.panel7.BackgroundImage = global::DescargaSAT.Properties.Resources.fondo_transparencia2;
            this.panel7.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel7.Controls.Add(this.labelXMLIngresos);
            this.panel7.ForeColor = System.Drawing.SystemColors.ControlText;
            this.panel7.Location = new System.Drawing.Point(3, 218);
            this.panel7.Name = "panel7";
            this.panel7.Size = new System.Drawing.Size(178, 51);
            this.panel7.TabIndex = 5;
            // 
            // labelXMLIngresos
            // 
            this.labelXMLIngresos.AutoSize = true;
            this.labelXMLIngresos.BackColor = System.Drawing.Color.Transparent;
            this.labelXMLIngresos.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelXMLIngresos.Location = new System.Drawing.Point(7, 7);
            this.labelXMLIngresos.Name = "labelXMLIngresos";
            this.labelXMLIngresos.Size = new System.Drawing.Size(93, 15);
            this.labelXMLIngresos.TabIndex = 0;
            this.labelXMLIngresos.Text = "XML Ingresos 0";
            // 
            // panel6
            // 
            this.panel6.BackColor = System.Drawing.Color.SteelBlue;
            this.panel6.BackgroundImage = global::DescargaSAT.Properties.Resources.fondo_transparencia2;
            this.panel6.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel6.Controls.Add(this.labelXMLVigentes);
            this.panel6.ForeColor = System.Drawing.SystemColors.ControlText;
            this.panel6.Location = new System.Drawing.Point(3, 160);
            this.panel6.Name = "panel6";
            this.panel6.Size = new System.Drawing.Size(178, 51);
            this.panel6.TabIndex = 4;
            // 
            // labelXMLVigentes
            // 
            this.labelXMLVigentes.AutoSize = true;
            this.labelXMLVigentes.BackColor = System.Drawing.Color.Transparent;
            this.labelXMLVigentes.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelXMLVigentes.Location = new System.Drawing.Point(7, 7);
            this.labelXMLVigentes.Name = "labelXMLVigentes";
            this.labelXMLVigentes.Size = new System.Drawing.Size(93, 15);
            this.labelXMLVigentes.TabIndex = 0;
            this.labelXMLVigentes.Text = "XML Vigentes 0";
            // 
            // panel5
            // 
            this.panel5.BackColor = System.Drawing.Color.SteelBlue;
            this.panel5.BackgroundImage = global::DescargaSAT.Properties.Resources.fondo_transparencia2;
            this.panel5.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel5.Controls.Add(this.labelXmlCanceladas);
            this.panel5.ForeColor = System.Drawing.SystemColors.ControlText;
            this.panel5.Location = new System.Drawing.Point(3, 102);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(178, 51);
            this.panel5.TabIndex = 3;
            // 
            // labelXmlCanceladas
            // 
            this.labelXmlCanceladas.AutoSize = true;
            this.labelXmlCanceladas.BackColor = System.Drawing.Color.Transparent;
            this.labelXmlCanceladas.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelXmlCanceladas.Location = new System.Drawing.Point(6, 7);
            this.labelXmlCanceladas.Name = "labelXmlCanceladas";
            this.labelXmlCanceladas.Size = new System.Drawing.Size(111, 15);
            this.labelXmlCanceladas.TabIndex = 0;
            this.labelXmlCanceladas.Text = "XML Canceladas 0";
            // 
            // panel4
            // 
            this.panel4.BackColor = System.Drawing.Color.SteelBlue;
            this.panel4.BackgroundImage = global::DescargaSAT.Properties.Resources.fondo_transparencia2;
            this.panel4.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel4.Controls.Add(this.labelTotalXml);
            this.panel4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.panel4.Location = new System.Drawing.Point(3, 44);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(178, 51);
            this.panel4.TabIndex = 2;
            // 
            // labelTotalXml
            // 
            this.labelTotalXml.AutoSize = true;
            this.labelTotalXml.BackColor = System.Drawing.Color.Transparent;
            this.labelTotalXml.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTotalXml.Location = new System.Drawing.Point(6, 7);
            this.labelTotalXml.Name = "labelTotalXml";
            this.labelTotalXml.Size = new System.Drawing.Size(90, 15);
            this.labelTotalXml.TabIndex = 0;
            this.labelTotalXml.Text = "Total de XML 0";
            this.labelTotalXml.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.DodgerBlue;
            this.panel1.BackgroundImage = global::DescargaSAT.Properties.Resources.fondo_transparencia2;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.label6);
            this.panel1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.panel1.Location = new System.Drawing.Point(3, 6);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(178, 31);
            this.panel1.TabIndex = 1;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.BackColor = System.Drawing.Color.Transparent;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(39, 7);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(94, 15);
            this.label6.TabIndex = 0;
            this.label6.Text = "Totalizadores";
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.panel3.Location = new System.Drawing.Point(0, 95);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(1008, 15);
            this.panel3.TabIndex = 4;
            // 
            // groupBoxSAT
            // 
            this.groupBoxSAT.Size = new System.Drawing.Size(1114, 592);
            // panel3 goes on the host form itself rather than the group box, as a 1008 x 15 strip
            // at y = 95 of the form.
            this.formMaster.Controls.Add(this.panel3);

            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxExportarXML)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewXmlsSat)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewConceptos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewImpuestosR)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewImpuestosT)).EndInit();
            // ResumeLayout(false) skips an immediate layout; the PerformLayout calls that follow
            // lay out each panel once all its children are in place.
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panelTotalizadores.ResumeLayout(false);
            this.panel8.ResumeLayout(false);
            this.panel8.PerformLayout();
            this.panel7.ResumeLayout(false);
            this.panel7.PerformLayout();
            this.panel6.ResumeLayout(false);
            this.panel6.PerformLayout();
            this.panel5.ResumeLayout(false);
            this.panel5.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.tabControlDetalleXML.ResumeLayout(false);
        }

        /// <summary>
        /// Records the cell under a right-click so the context menu handler knows which row to
        /// save; right-clicks on headers or empty space leave clickedCell as it was. The handler is
        /// attached in updateDataGridDataSource, not in the initializer.
        /// </summary>
        private void dataGridViewXmlsSat_MouseDown(object sender, MouseEventArgs e)
        {
            // Si el boton derecho es presionado entonces ...
            if (e.Button == MouseButtons.Right)
            {
                // Identifica la celda
                var hit = dataGridViewXmlsSat.HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.Cell) // Si la celda es clickeada
                {
                    // Se guarda la celda clickeada
                    clickedCell = dataGridViewXmlsSat.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
                }
            }
        }

        /// <summary>
        /// Saves the XML text of the right-clicked row as a file and reports the path. Nothing
        /// happens if no cell has been right-clicked yet. Cell 16 supplies the file content and
        /// cell 0 the file name, both from the row index stored in clickedCell; each must hold a
        /// value, since ToString is called on it.
        /// </summary>
        private void ShortMenuXmlClick(Object sender, EventArgs e)
        {
            if (clickedCell != null)
            {
                string xmlContent      = dataGridViewXmlsSat.Rows[clickedCell.RowIndex].Cells[16].Value.ToString();
                string fileName        = dataGridViewXmlsSat.Rows[clickedCell.RowIndex].Cells[0].Value.ToString();

                string pathDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                string namefile = "\\" + fileName + ".xml";

                string path = pathDocuments + namefile;
                
                // File.WriteAllText creates the file or overwrites an existing one with the same
                // name, writing the text as UTF-8 without a byte order mark.
                File.WriteAllText(path, xmlContent);
                
                MessageBox.Show("El XML se ha descargado en " + path);
            }
        }

        /// <summary>
        /// Also runs when the box is cleared; once it is blank, the search falls back to the
        /// company and Emitidas/Recibidas filters.
        /// </summary>
        private void textBox_UUIDTextChanged(object sender, EventArgs e)
        {
            BuscarXmlAdmin();
        }

        private void textBox_TextChanged(object sender, EventArgs e)
        {
            BuscarXmlAdmin();
        }

        private void dateTimePickerFechaFinal_ValueChanged(object sender, EventArgs e)
        {
            BuscarXmlAdmin();
        }

        /// <summary>
        /// Estado and Efecto changes search only after a company has been picked at least once, as
        /// recorded in flagBuscar.
        /// </summary>
        private void comboBoxEdoComprobante_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (flagBuscar)
            {
                BuscarXmlAdmin();
            }
        }

        private void comboBoxEfectoComprobante_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (flagBuscar)
            {
                BuscarXmlAdmin();
            }

        }

        /// <summary>
        /// Choosing the placeholder again does nothing: the grid and totals keep the last results,
        /// and flagBuscar stays true.
        /// </summary>
        private void comboEmpresasRfc_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboEmpresasRfc.SelectedIndex != 0)
            {
                flagBuscar = true;
                BuscarXmlAdmin();
            }
        }

        /// <summary>
        /// Any change enables the date pickers first. Only Emitidas or Recibidas relabel the RFC
        /// field and search; going back to "Selecciona" keeps the previous label and runs no
        /// search.
        /// </summary>
        private void comboBoxEmitidasRecibidas_SelectedIndexChanged(object sender, EventArgs e)
        {
            dateTimePickerFechaInicial.Enabled = true;
            dateTimePickerFechaFinal.Enabled = true;
            if (comboBoxEmitidasRecibidas.Text == "Emitidas")
            {
                label7.Text = "RFC Receptor";
                BuscarXmlAdmin();
            }else if (comboBoxEmitidasRecibidas.Text == "Recibidas")
            {
                label7.Text = "RFC Emisor";
                BuscarXmlAdmin();
            }
        }

        private void buttonBuscarXML_Click(object sender, EventArgs e)
        {
            BuscarXmlAdmin();
        }

        /// <summary>
        /// Gathers every filter into parametrosBusqueda and creates a fresh AdministracionXml with
        /// those parameters and the progress bar. A non-blank folio fetches that folio's records
        /// through SatXml and counts them with CountAndSumXML. Otherwise a chosen company plus
        /// Emitidas or Recibidas resolves the company's RFC and fetches by parameters. A company
        /// without that choice only focuses the combo, and no company shows a message. Only the
        /// fetching paths that get records update the labels and rebind the grid.
        /// </summary>
        private void BuscarXmlAdmin()
        {
            Dictionary<string, string> parametrosBusqueda = new Dictionary<string, string>();
            // The result list is kept until a search replaces it, so a path that does not reach
            // updateDataGridDataSource leaves the grid and the export prompt on the same old list.
            SatXmlObj                                        = SatXmlObj ?? new List<SatXml>();

            // Placeholder selections at index 0 become empty strings, so a blank value means no
            // filter for that key; the company is passed by its display name.
            parametrosBusqueda.Add("empresa", comboEmpresasRfc.SelectedIndex == 0 ? "" : comboEmpresasRfc.Text);
            parametrosBusqueda.Add("facturasEmidasRecibidas", comboBoxEmitidasRecibidas.SelectedIndex == 0 ? "" : comboBoxEmitidasRecibidas.Text);
            // Dates travel as the pickers' display text in short format, so they follow the
            // current culture's short date pattern, e.g. 01/01/2000 for the default start date
            // under a day/month/year culture.
            parametrosBusqueda.Add("fechaInicial", dateTimePickerFechaInicial.Text);
            parametrosBusqueda.Add("fechaFinal", dateTimePickerFechaFinal.Text);
            parametrosBusqueda.Add("rfcEmisorReceptor", textBoxRfcEmisorReceptor.Text);
            parametrosBusqueda.Add("FolioFiscal", textBoxUUID.Text);
            parametrosBusqueda.Add("Estadocomprobante", comboBoxEdoComprobante.SelectedIndex == 0 ? "" : comboBoxEdoComprobante.Text);
            parametrosBusqueda.Add("EfectoComprobante", comboBoxEfectoComprobante.SelectedIndex == 0 ? "" : comboBoxEfectoComprobante.Text);

            // A new instance per search, so the counters and sums read below come from this
            // instance rather than from an earlier search's.
            administracionXml = new AdministracionXml(parametrosBusqueda, progressBarSat);

            // Whitespace-only text counts as blank here, but a folio with surrounding spaces
            // reaches the lookup untrimmed.
            if (!string.IsNullOrWhiteSpace(textBoxUUID.Text))
            {
                SatXml satXmlRecord = new SatXml();
                satXmlRecord.FolioFiscal = textBoxUUID.Text;

                // The folio lookup goes through SatXml, not through the parameter dictionary, and
                // SatXmlObj becomes whatever list it returns.
                SatXmlObj = satXmlRecord.GetRecordSatXmlByFolioFical();

                // The counters and sums shown next are filled by this call. In the company path
                // they are read straight after GetRecordsXmlByParams, with no separate counting
                // call.
                administracionXml.CountAndSumXML(SatXmlObj);

                // Each label shows a count and, on a second line, its sum rounded to two decimals
                // and formatted as currency in the current culture. For example, 3 records summing
                // 1234.567 show as XML Egresos 3 then $1,234.57 under an en-US style culture.
                labelXMLEgresos.Text = "XML Egresos " + administracionXml.countXmlEgresos.ToString() + "\n" + Math.Round(administracionXml.sumTotalEgresosXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                labelXMLIngresos.Text = "XML Ingresos " + administracionXml.countXmlIngresos.ToString() + "\n" + Math.Round(administracionXml.sumTotalIngresosXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                labelXMLVigentes.Text = "XML Vigentes " + administracionXml.countXmlVigentes.ToString() + "\n" + Math.Round(administracionXml.sumTotalVigentesXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                labelXmlCanceladas.Text = "XML Canceladas " + administracionXml.countXmlCanceladas.ToString() + "\n" + Math.Round(administracionXml.sumTotalCanceladasXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                // Restores the full grid height, covering the detail tabs until a row is selected
                // again.
                dataGridViewXmlsSat.Height = 453;
                updateDataGridDataSource();
            }
            else
            {
                // The company check comes first; without a company, all other filters are ignored
                // and the user is asked to pick one.
                if (comboEmpresasRfc.SelectedIndex != 0)
                {
                    // The folio box is blank on this branch, so only a chosen Emitidas or
                    // Recibidas entry lets the search go ahead.
                    if (!string.IsNullOrWhiteSpace(textBoxUUID.Text) || comboBoxEmitidasRecibidas.SelectedIndex != 0)
                    {
                        // The RFC is looked up from the company's display name; an empty result
                        // skips the fetch, so the grid, totals and SatXmlObj keep the previous
                        // search's values.
                        string rfc = administracionXml.FindRfcByEmpresa(parametrosBusqueda["empresa"]);
                        if (!string.IsNullOrEmpty(rfc))
                        {
                        SatXmlObj = administracionXml.GetRecordsXmlByParams(rfc);
                        labelXMLEgresos.Text = "XML Egresos " + administracionXml.countXmlEgresos.ToString() + "\n" + Math.Round(administracionXml.sumTotalEgresosXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                        labelXMLIngresos.Text = "XML Ingresos " + administracionXml.countXmlIngresos.ToString() + "\n" + Math.Round(administracionXml.sumTotalIngresosXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                        labelXMLVigentes.Text = "XML Vigentes " + administracionXml.countXmlVigentes.ToString() + "\n" + Math.Round(administracionXml.sumTotalVigentesXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                        labelXmlCanceladas.Text = "XML Canceladas " + administracionXml.countXmlCanceladas.ToString() + "\n" + Math.Round(administracionXml.sumTotalCanceladasXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                        dataGridViewXmlsSat.Height = 453;
                        updateDataGridDataSource();
                        }
                        
                    }
                    else
                    {
                        // Reached only with the placeholder selected, so focus moves to the
                        // Emitidas/Recibidas combo for the user's next choice.
                        if(comboBoxEmitidasRecibidas.SelectedIndex == 0 )
                        {
                            comboBoxEmitidasRecibidas.Focus();
                        }
                        dataGridViewXmlsSat.Height = 453;
                    }
                }
                else
                {
                    // Without a company, each text or date change that reaches this branch shows
                    // this message again.
                    dataGridViewXmlsSat.Height = 453;
                    MessageBox.Show("Selecciona una empresa");
                    comboEmpresasRfc.Focus();
                }
            }
        }

        private void updateDataGridDataSource()
        {
            // The count is taken from SatXmlObj itself, while the money total is read from the
            // AdministracionXml instance of the current search.
            labelTotalXml.Text = "Total de XML " + SatXmlObj.Count().ToString() + "\n" + Math.Round(administracionXml.sumTotalXML, 2).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
            dataGridViewXmlsSat.DataSource = SatXmlObj;
            // Columns 11 and 13 through 17 are hidden by index, while column 12 stays visible.
            // Column 16 holds the text that ShortMenuXmlClick saves as the XML file and that
            // RowsColorXmlInvalid checks for ErrorXml.
            dataGridViewXmlsSat.Columns[11].Visible = false;
            dataGridViewXmlsSat.Columns[13].Visible = false;
            dataGridViewXmlsSat.Columns[14].Visible = false;
            dataGridViewXmlsSat.Columns[15].Visible = false;
            dataGridViewXmlsSat.Columns[16].Visible = false;
            dataGridViewXmlsSat.Columns[17].Visible = false;
            dataGridViewXmlsSat.Columns["FolioFiscal"].HeaderText = "Folio Fiscal";
            dataGridViewXmlsSat.Columns["RFCEmisor"].HeaderText = "RFC Emisor";
            dataGridViewXmlsSat.Columns["NombreoRazonSocialdelEmisor"].HeaderText = "Razón Social Emisor";
            dataGridViewXmlsSat.Columns["RFCReceptor"].HeaderText = "RFC Receptor";
            dataGridViewXmlsSat.Columns["NombreoRazonSocialdelReceptor"].HeaderText = "Razón Social Receptor";
            dataGridViewXmlsSat.Columns["FechadeEmision"].HeaderText = "Fecha de Emisión";
            dataGridViewXmlsSat.Columns["FechadeCertificacion"].HeaderText = "Fecha de Certificación";
            dataGridViewXmlsSat.Columns["PACqueCertifico"].HeaderText = "PAC que Certificó";
            dataGridViewXmlsSat.Columns["Total"].HeaderText = "Total";
            dataGridViewXmlsSat.Columns["EfectodelComprobante"].HeaderText = "Efecto del Comprobante";
            dataGridViewXmlsSat.Columns["EstadodelComprobante"].HeaderText = "Estado del Comprobante";
            // The EmitidasRecibidas column takes the combo's current text as its title; after a
            // folio search this can be the placeholder Selecciona.
            dataGridViewXmlsSat.Columns["EmitidasRecibidas"].HeaderText = comboBoxEmitidasRecibidas.Text;
            // FechadeCancelacion is shown for Recibidas and hidden for Emitidas; with the
            // placeholder selected, its visibility is left unchanged here.
            if (comboBoxEmitidasRecibidas.Text == "Recibidas")
            {
                dataGridViewXmlsSat.Columns["FechadeCancelacion"].HeaderText = "Fecha de Cancelación";
                dataGridViewXmlsSat.Columns["FechadeCancelacion"].Visible = true;
            }
            else if (comboBoxEmitidasRecibidas.Text == "Emitidas")
            {
                dataGridViewXmlsSat.Columns["FechadeCancelacion"].Visible = false;

            }
            // A new menu and item are built on each refresh and assigned to columns 0 through 12,
            // replacing the previous menu on those columns. Right-clicking a cell in one of them
            // offers Descargar XML.
            ToolStripMenuItem toolStripMenuItemDescargarXml = new ToolStripMenuItem("Descargar XML", null, new EventHandler(ShortMenuXmlClick));
            ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
            contextMenuStrip.Items.Add(toolStripMenuItemDescargarXml);

            dataGridViewXmlsSat.Columns[0].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[1].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[2].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[3].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[4].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[5].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[6].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[7].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[8].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[9].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[10].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[11].ContextMenuStrip = contextMenuStrip;
            dataGridViewXmlsSat.Columns[12].ContextMenuStrip = contextMenuStrip;

            // Lets a right-click record its cell before the context menu opens; the handler is
            // removed first so that it is subscribed once, whatever the number of refreshes.
            dataGridViewXmlsSat.MouseDown -= new MouseEventHandler(dataGridViewXmlsSat_MouseDown);
            dataGridViewXmlsSat.MouseDown += new MouseEventHandler(dataGridViewXmlsSat_MouseDown);
            // Export becomes available only when the new result has at least one record; an empty
            // result disables it again.
            if (SatXmlObj.Count() > 0)
            {
                pictureBoxExportarXML.Enabled = true;
            }
            else
            {
                pictureBoxExportarXML.Enabled = false;
            }
            // Colouring runs last because it reads the bound cell values row by row.
            RowsColorXmlInvalid();
        }

        /// <summary>
        /// Marks each row whose cell 16 text is exactly ErrorXml with a red background; the
        /// comparison is case-sensitive, and no other row's style is touched.
        /// </summary>
        public void RowsColorXmlInvalid()
        {
            // AllowUserToAddRows is false, so Rows.Count counts only data rows and no empty new
            // row is read. Each cell 16 value must be non-null for ToString.
            for (int i = 0; i < dataGridViewXmlsSat.Rows.Count; ++i)
            {
                string valorXml = dataGridViewXmlsSat.Rows[i].Cells[16].Value.ToString();
                if (valorXml == "ErrorXml")
                {
                    dataGridViewXmlsSat.Rows[i].DefaultCellStyle.BackColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// Exportar los contenidos del grid a Excel
        /// </summary>
        private void pictureBoxExportarXML_Click(object sender, EventArgs e)
        {
            // The prompt shows the size of SatXmlObj, but ExportDataGridToExcel receives the grid
            // itself, so that method decides from the grid what gets written.
            DialogResult dialogResult = MessageBox.Show("Deseas exportar " + SatXmlObj.Count().ToString() + " registros", "Exportar a Excel", MessageBoxButtons.YesNo);

            if (dialogResult == DialogResult.Yes)
            {
                administracionXml.ExportDataGridToExcel(dataGridViewXmlsSat);
            }

            
        }

        /// <summary>
        /// Needs a search to have run first, since both SatXmlObj and administracionXml are read.
        /// On Yes, it passes the whole record list, not the grid, to administracionXml's sync
        /// method.
        /// </summary>
        private void pictureBoxSynLanteroXML_Click(object sender, EventArgs e)
        {
            DialogResult dialogResult = MessageBox.Show("Deseas sincronizar " + SatXmlObj.Count().ToString() + " registros", "Sincronizar con Lantero", MessageBoxButtons.YesNo);

            if (dialogResult == DialogResult.Yes)
            {
                administracionXml.SynXmlToLantero(SatXmlObj);
            }
        }

        /// <summary>
        /// Marks the clicked row as selected so that dataGridViewXmlsSat_SelectionChanged, which
        /// acts only on SelectedRows, opens its detail. Under the grid's default selection mode, a
        /// plain cell click would select just the cell. Header clicks arrive with RowIndex -1 and
        /// are ignored.
        /// </summary>
        private void dataGridViewXmlsSat_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            int rowIndex = e.RowIndex;
            if (rowIndex > -1)
            {
                Color selectionBackColor = dataGridViewXmlsSat.Rows[rowIndex].DefaultCellStyle.SelectionBackColor;
                dataGridViewXmlsSat.Rows[rowIndex].DefaultCellStyle.SelectionBackColor = selectionBackColor;
                DataGridViewRow row = dataGridViewXmlsSat.Rows[rowIndex];
                row.Selected = true;
            }
        }

        /// <summary>
        /// Loads the detail of the first entry in SelectedRows: it fetches the record again by its
        /// FolioFiscal cell, shrinks the grid to 253 pixels so the tabs behind it show, and
        /// rebuilds the tree and concepts. With several rows selected, SelectedRows[0] is not
        /// necessarily the topmost row.
        /// </summary>
        private void dataGridViewXmlsSat_SelectionChanged(object sender, EventArgs e)
        {
            DataGridView dgv = sender as DataGridView;
            if ((dgv != null) && (dgv.SelectedRows.Count > 0))
            {
                DataGridViewRow row = dgv.SelectedRows[0];
                if (row != null)
                {
                    // FolioFiscal is read by column name, so unlike the numeric indices it does
                    // not depend on column order.
                    string folio = row.Cells["FolioFiscal"].Value.ToString();
                    List<SatXml> satxml = administracionXml.GetRecordByFolioFiscal(folio);
                    dataGridViewXmlsSat.Height   = 253;
                    
                    // The lookup must return at least one record, since the first element is read
                    // without a count check; only its Xml text is used.
                    GenerateTreeViewXML(satxml[0].Xml);
                }
            }
        }

        /// <summary>
        /// Genera el Tree View y los conceptos a partir del contenido del XML
        /// </summary>
        /// <param name="XmlString"></param>
        private void GenerateTreeViewXML(string XmlString)
        {
            // Any exception from parsing or from filling the concepts grid lands in the catch,
            // which puts the grid back to full height over the tabs and shows a generic message.
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // A null resolver keeps the document from fetching external DTDs or entities named
                // in the XML while it loads.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(XmlString);
                // Cleared only after LoadXml succeeds, so a document that fails to parse leaves
                // the previous tree in place, hidden behind the full-height grid.
                treeViewVerXml.Nodes.Clear();
                // The whole XmlDocument is passed, so the root tree node is the document node,
                // titled #document, with the declaration and root element beneath it.
                ConvertirXmlNodeATreeNode(xDoc, treeViewVerXml.Nodes);
                treeViewVerXml.ExpandAll();
                // Headers are set by ConceptoSatXml's property names; renaming one of those
                // properties makes the matching line throw, and the catch then reports a format
                // error.
                dataGridViewConceptos.DataSource = ConceptosXMLByxDoc(xDoc);
                dataGridViewConceptos.Columns["clave"].HeaderText = "Clave";
                dataGridViewConceptos.Columns["descripcion"].HeaderText = "Descripción";
                dataGridViewConceptos.Columns["unidad"].HeaderText = "Unidad";
                dataGridViewConceptos.Columns["cantidad"].HeaderText = "Cantidad";
                dataGridViewConceptos.Columns["valorUnitario"].HeaderText = "Valor Unitario";
                dataGridViewConceptos.Columns["importe"].HeaderText = "Importe";
            }
            catch (Exception)
            {
                dataGridViewXmlsSat.Height = 453;
                MessageBox.Show("Error en el formato del XML ");
                return;
            }
        }

        /// <summary>
        /// Adds one tree node for nodoXml under nodos, then recurses into its attributes and child
        /// nodes, so the tree mirrors the document depth-first. Each node is first titled with the
        /// XML name and then retitled by node type. Types not listed, such as the document node,
        /// keep the name, e.g. #document.
        /// </summary>
        private void ConvertirXmlNodeATreeNode(XmlNode nodoXml, TreeNodeCollection nodos)
        {
            TreeNode treeNode = nodos.Add(nodoXml.Name);
            switch (nodoXml.NodeType)
            {
                case XmlNodeType.ProcessingInstruction:
                case XmlNodeType.XmlDeclaration:
                    // For a declaration, Name is xml and Value is its inner text, so version="1.0"
                    // encoding="UTF-8" is shown as <?xml version="1.0" encoding="UTF-8"?>.
                    treeNode.Text = string.Format("<?{0} {1}?>", nodoXml.Name, nodoXml.Value);
                    break;
                case XmlNodeType.Element:
                    treeNode.Text = string.Format("<{0}>", nodoXml.Name);
                    break;
                case XmlNodeType.Attribute:
                    treeNode.Text = string.Format("ATRIBUTO: {0}", nodoXml.Name);
                    break;
                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                    treeNode.Text = string.Format("{0}", nodoXml.Value);
                    break;
                case XmlNodeType.Comment:
                    treeNode.Text = string.Format("<!--{0}-->", nodoXml.Value);
                    break;
                // Entity nodes keep the plain name given when the node was added.
                case XmlNodeType.EntityReference:
                case XmlNodeType.Entity:
                    break;
            }
            // Attributes is null for node kinds other than elements, hence the check. Each
            // attribute becomes an ATRIBUTO entry whose own child is the attribute's text, so
            // cantidad="2" shows as ATRIBUTO: cantidad with 2 beneath it.
            if (nodoXml.Attributes != null)
            foreach (XmlAttribute attr in nodoXml.Attributes)
                ConvertirXmlNodeATreeNode(attr, treeNode.Nodes);
            // Children are added after the attributes, so under each element the attribute entries
            // come first.
            foreach (XmlNode nodoHijo in nodoXml.ChildNodes)
                ConvertirXmlNodeATreeNode(nodoHijo, treeNode.Nodes);
        }

        /// <summary>
        /// Builds one ConceptoSatXml per matching element, in document order; a document with no
        /// such element gives an empty list. Values are copied as text without parsing or
        /// validation.
        /// </summary>
        private List<ConceptoSatXml> ConceptosXMLByxDoc(XmlDocument xDoc)
        {
            XmlNodeList nodosConcepto;
            List<ConceptoSatXml> conceptos = new List<ConceptoSatXml>();
            // Matches the qualified name literally at any depth, so the prefix must be cfdi
            // exactly. An element with the same namespace under another prefix is not found.
            nodosConcepto = xDoc.GetElementsByTagName("cfdi:Concepto");

            
            ConceptoSatXml oConcepto;
            foreach (XmlNode nodoConcepto in nodosConcepto)
            {
                oConcepto = new ConceptoSatXml();
                // Attribute names match case-sensitively, so a missing or differently cased
                // attribute yields an empty string instead of failing.
                oConcepto.clave = nodoConcepto.Attributes["noIdentificacion"] != null ? nodoConcepto.Attributes["noIdentificacion"].Value : "";
                oConcepto.descripcion = nodoConcepto.Attributes["descripcion"] != null ? nodoConcepto.Attributes["descripcion"].Value : "";
                oConcepto.unidad = nodoConcepto.Attributes["unidad"] != null ? nodoConcepto.Attributes["unidad"].Value : "";
                oConcepto.cantidad = nodoConcepto.Attributes["cantidad"] != null ? nodoConcepto.Attributes["cantidad"].Value : "";
                // Only the two money fields get a "$ " prefix: valorUnitario="10.00" and
                // importe="20.00" become $ 10.00 and $ 20.00, while cantidad="2" stays 2.
                oConcepto.valorUnitario = nodoConcepto.Attributes["valorUnitario"] != null ? "$ " + nodoConcepto.Attributes["valorUnitario"].Value : "";
                oConcepto.importe = nodoConcepto.Attributes["importe"] != null ? "$ " + nodoConcepto.Attributes["importe"].Value : "";
                conceptos.Add(oConcepto);
            }
            return conceptos;
        }

        // Llena el TreeView recursivamente
        private void addTreeNode(XmlNode xmlNode, TreeNode treeNode)
        {
            // Adds one child per child of xmlNode and descends into each before moving on; a node
            // without children gets its trimmed OuterXml as text. The parent is set red and each
            // child green before recursion, so any node that has children of its own ends up red.
            // treeNode must start with no children, because each new child is fetched back by the
            // loop index.
            if (xmlNode.HasChildNodes)
            {
                XmlNodeList xmlNodeList = xmlNode.ChildNodes;
                for (int index = 0; index <= xmlNodeList.Count - 1; index++)
                {
                    XmlNode subXmlNode = xmlNode.ChildNodes[index];
                    treeNode.Nodes.Add(new TreeNode(subXmlNode.Name));
                    treeNode.ForeColor = Color.Red;
                    TreeNode tn = treeNode.Nodes[index];
                    tn.ForeColor = Color.Green;
                    addTreeNode(subXmlNode,tn);
                }
            }
            else treeNode.Text = xmlNode.OuterXml.Trim();
        }
    }
}
