/*
 * The main window swaps two screens inside one GroupBox. Clicking the SAT picture builds the
 * portal controls and gives their browser a scripting object. Clicking the administration picture
 * takes those down and builds the administration controls. At most one of the two controller
 * fields is non-null at a time, and each click handler checks its own field so that a repeated
 * click does nothing. The pictures show which screen is active: blue for the one shown, grey for
 * the other.
 */
using System;
using System.Windows.Forms;
using DescargaSAT.BI;
using DescargaSAT.Properties;
using DescargaSAT.Utilities;

namespace DescargaSAT.Views
{
    /// <summary>
    /// Ventana principal: aloja en un solo GroupBox la pantalla "Ir al SAT" o la de "Administración"
    /// </summary>
    public class Form1 : Form
    {
        private GroupBox groupBoxSAT;
        private PictureBox pictureBoxIrAlSAT;
        private PictureBox pictureBoxAdministracion;
        private ControlsPortalSAT controlsPortalSAT;
        private ControlsAdministracion controlsAdministracion;

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.groupBoxSAT = new System.Windows.Forms.GroupBox();
            this.pictureBoxIrAlSAT = new System.Windows.Forms.PictureBox();
            this.pictureBoxAdministracion = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();
            // 
            // pictureBoxIrAlSAT
            // 
            this.pictureBoxIrAlSAT.BackgroundImage = Resources.IralSAT_gris;
            this.pictureBoxIrAlSAT.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBoxIrAlSAT.Location = new System.Drawing.Point(12, 15);
            this.pictureBoxIrAlSAT.Name = "pictureBoxIrAlSAT";
            this.pictureBoxIrAlSAT.Size = new System.Drawing.Size(180, 70);
            this.pictureBoxIrAlSAT.TabStop = false;
            this.pictureBoxIrAlSAT.Click += new System.EventHandler(this.pictureBoxIrAlSAT_Click);
            // 
            // pictureBoxAdministracion
            // 
            this.pictureBoxAdministracion.BackgroundImage = Resources.administracion_gris;
            this.pictureBoxAdministracion.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBoxAdministracion.Location = new System.Drawing.Point(204, 15);
            this.pictureBoxAdministracion.Name = "pictureBoxAdministracion";
            this.pictureBoxAdministracion.Size = new System.Drawing.Size(180, 70);
            this.pictureBoxAdministracion.TabStop = false;
            this.pictureBoxAdministracion.Click += new System.EventHandler(this.pictureBoxAdministracion_Click);
            // 
            // groupBoxSAT: las pantallas le dan su tamaño
            // 
            this.groupBoxSAT.Location = new System.Drawing.Point(12, 115);
            this.groupBoxSAT.Name = "groupBoxSAT";
            this.groupBoxSAT.Size = new System.Drawing.Size(1114, 592);
            this.groupBoxSAT.TabStop = false;
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(1140, 730);
            this.Controls.Add(this.pictureBoxIrAlSAT);
            this.Controls.Add(this.pictureBoxAdministracion);
            this.Controls.Add(this.groupBoxSAT);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Descarga SAT";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Muestra el portal del SAT; si ya se muestra no hace nada
        /// </summary>
        private void pictureBoxIrAlSAT_Click(object sender, EventArgs e)
        {
            if (controlsPortalSAT != null)
                return;

            //Se deja la pantalla de Administración
            if (controlsAdministracion != null)
            {
                // Clearing the GroupBox drops the administration controls. Nulling the field lets
                // a later administration click rebuild the screen instead of returning early.
                groupBoxSAT.Controls.Clear();
                controlsAdministracion = null;
            }

            controlsPortalSAT = new ControlsPortalSAT(this, groupBoxSAT);
            controlsPortalSAT.InitializeControlsPortalSAT();
            //El script del portal llama a este objeto con window.external
            controlsPortalSAT.webBrowserSat.ObjectForScripting = new ScriptingPortalSAT(controlsPortalSAT);

            // The images are swapped only after the new screen exists, so they always match the
            // non-null field.
            pictureBoxIrAlSAT.BackgroundImage = Resources.IralSAT_azul;
            pictureBoxAdministracion.BackgroundImage = Resources.administracion_gris;
        }

        /// <summary>
        /// Muestra la pantalla de Administración; si ya se muestra no hace nada
        /// </summary>
        private void pictureBoxAdministracion_Click(object sender, EventArgs e)
        {
            if (controlsAdministracion != null)
                return;

            //Se deja el portal del SAT
            if (controlsPortalSAT != null)
            {
                // The portal is taken down through its own method, not by clearing the GroupBox.
                // The field is then nulled so a later SAT click builds it again.
                controlsPortalSAT.removeControlsPortal();
                controlsPortalSAT = null;
            }

            controlsAdministracion = new ControlsAdministracion(this, groupBoxSAT);
            controlsAdministracion.InitializeControlsAdministracion();

            pictureBoxIrAlSAT.BackgroundImage = Resources.IralSAT_gris;
            pictureBoxAdministracion.BackgroundImage = Resources.administracion_azul;
        }
    }
}
