/*
 * Shows a marquee progress dialog that runs update.main once the window is visible, lists any
 * errors in a message box and then closes. Modulos, path, modulo and ftp must be set before the
 * dialog is shown.
 */
using SW_CalvidorUpdate.Classes;
using SW_CalvidorUpdate.Models;
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace SW_CalvidorUpdate.Forms
{
    public class frmProgress : Form
    {
        public string modulo;
        public string path;
        public DataTable Modulos;
        public DatosFtp ftp;

        public frmProgress()
        {
            Text = "Actualizando módulos";
            ClientSize = new Size(320, 40);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Fill });
            Shown += frmProgress_Shown;
        }

        /// <summary>
        /// async void keeps the message loop running during the await so the marquee animates.
        /// Close runs whether or not errors were shown.
        /// </summary>
        private async void frmProgress_Shown(object sender, EventArgs e)
        {
            var actualizar = new update();
            await actualizar.main(Modulos, path, modulo, ftp);
            if (actualizar.Errores.Count > 0)
            {
                MessageBox.Show(string.Join(Environment.NewLine, actualizar.Errores), Text);
            }
            Close();
        }
    }
}
