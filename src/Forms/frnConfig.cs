/*
 * Lets the user edit module routes in a grid and saves them to Configuracion. After a successful
 * save, and only if ftp was set beforehand, it runs the update through frmProgress with the same
 * table. The window closes after that, or stays open when the save fails.
 */
using SW_CalvidorUpdate.Classes;
using SW_CalvidorUpdate.Models;
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace SW_CalvidorUpdate.Forms
{
    public class frnConfig : Form
    {
        public DatosFtp ftp;

        private readonly DataGridView grilla = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false };

        public frnConfig()
        {
            Text = "Rutas de los módulos";
            ClientSize = new Size(600, 300);
            StartPosition = FormStartPosition.CenterScreen;
            var guardar = new Button { Text = "Guardar", Dock = DockStyle.Bottom };
            guardar.Click += guardar_Click;
            Controls.Add(grilla);
            Controls.Add(guardar);
            Load += frnConfig_Load;
        }

        private void frnConfig_Load(object sender, EventArgs e)
        {
            grilla.DataSource = Configuracion.listar();
            foreach (DataGridViewColumn columna in grilla.Columns)
            {
                // Only ruta is editable, because guardar writes back only that column, keyed by
                // Modulo.
                columna.ReadOnly = columna.Name != "ruta";
            }
        }

        private void guardar_Click(object sender, EventArgs e)
        {
            // Commits a cell still in edit into the DataTable; without this the last route typed
            // would not be saved.
            grilla.EndEdit();
            var modulos = (DataTable)grilla.DataSource;
            if (!Configuracion.guardar(modulos))
            {
                MessageBox.Show("No se pudo guardar la configuración, revise el log", Text);
                return;
            }

            if (ftp != null)
            {
                // path and modulo stay null, as in the automatic mode.
                var form = new frmProgress();
                form.Modulos = modulos;
                form.ftp = ftp;
                form.ShowDialog();
            }
            Close();
        }
    }
}
