/*
 * Updates application modules on this machine. A COM-visible entry point decides whether to open a
 * configuration dialog or a progress dialog, and a worker class does the file work. SysUpdate
 * keeps connection values set by DatosConexion. Its manual branch builds a DatosConexion from
 * those values, so callers set them before calling update with a path or module. The update
 * class's main walks a DataTable of modules: in automatic mode it downloads each module over FTP
 * into its "ruta", and in manual mode it copies files from "ruta" into agPath. For Calvidor40 and
 * Calvidor30 it then copies DLLs into the Windows system folder and registers them through
 * cmd.exe. Failures are logged through LogUpdate and gathered in Errores instead of being thrown.
 */
using SW_CalvidorUpdate.Forms;
using SW_CalvidorUpdate.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Data;

namespace SW_CalvidorUpdate.Classes
{
    /// <summary>
    /// A dual interface, so COM clients can call it either late-bound through IDispatch or through
    /// the vtable; the DispId values give each member a fixed number for late-bound callers.
    /// </summary>
    [Guid("E4CE9C6C-CABA-4BA6-B861-B6BEA460695E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface ISysUpdate
    {
        /// <summary>
        /// Leaving both agPath and agModulo null selects automatic mode; passing either one selects
        /// the manual branch.
        /// </summary>
        [DispId(1)] void update(string agPath = null, string agModulo = null, DatosFtp ftp = null);

        [DispId(2)] void DatosConexion(string cnservidor = null, string cndb = null, string cnusu = null,
            string cnclave = null);
    }

    /// <summary>
    /// With ClassInterfaceType.None, COM clients see only the members of ISysUpdate, and the ProgId
    /// lets script hosts create the object by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ProgId("SW.CalvidorUpdate")]
    [Guid("A0D8E64E-120D-4207-9362-695126E90DBB")]
    public class SysUpdate : ISysUpdate
    {
        /// <summary>
        /// These four values stay null until DatosConexion is called, and only the manual branch of
        /// update reads them.
        /// </summary>
        public string servidor;
        public string db;
        public string usu;
        public string clave;

        /// <summary>
        /// Stores the values as given, with no validation; a later call overwrites all four,
        /// including with null.
        /// </summary>
        public void DatosConexion(string cnservidor = null, string cndb = null, string cnusu = null,
            string cnclave = null)
        {
            servidor = cnservidor;
            db = cndb;
            usu = cnusu;
            clave = cnclave;
        }

        /// <summary>
        /// Shows a single modal form and returns only after the user closes it; the update work
        /// itself runs inside the form that is shown.
        /// </summary>
        public void update(string agPath = null, string agModulo = null, DatosFtp ftp = null)
        {
            //llamar al fomulario de progreso del update

            if (agPath == null && agModulo == null)
            {
                // The result can be null, so the next line checks for null before it counts rows.
                var modulos = Configuracion.listar();
                if (modulos != null && modulos.Rows.Count >= 1)
                {
                    // Counts rows whose "ruta" is empty or null. For example, three rows with one
                    // empty "ruta" give 1, which opens the configuration dialog instead of
                    // updating.
                    var result = modulos.AsEnumerable().Count(x => x.Field<string>("ruta") == "" || x.Field<string>("ruta") == null);

                    if (result >= 1)
                    {
                        frnConfig ncon = new frnConfig();
                        ncon.ftp = ftp;
                        // The Load handler forces the form visible; ShowDialog then blocks until
                        // the user closes it.
                        ncon.Load += (sender, e) =>
                        {
                            (sender as frnConfig).Visible = true;
                        };
                        // Closing the configuration dialog ends this call, and no update runs
                        // until update is called again.
                        ncon.ShowDialog();

                    }
                    else
                    {
                        // Every row has a "ruta" here, so the progress form gets the full table,
                        // the FTP data and null path and module values, which means automatic
                        // mode.
                        var form = new frmProgress();
                        form.modulo = agModulo;
                        form.path = agPath;
                        form.Modulos = modulos;
                        form.ftp = ftp;
                        form.ShowDialog();
                    }

                }
                else
                {
                    // Reached when listar returned null or an empty table; the FTP data is not
                    // passed on this path, and Modulos may be null.
                    var form = new frmProgress();
                    form.modulo = agModulo;
                    form.path = agPath;
                    form.Modulos = modulos;
                    form.ShowDialog();
                }
            }
            else
            {
                // Builds the connection from the fields that DatosConexion stored; if it was never
                // called, all four values are null.
                DatosConexion con = new DatosConexion(servidor, db, usu, clave);
                var tabla = ConfiguracionTer.listarTer(agModulo, con);
                var form = new frmProgress();
                form.modulo = agModulo;
                form.path = agPath;
                form.Modulos = tabla;
                form.ShowDialog();
            }
        }
    }

    /// <summary>
    /// The worker that performs the downloads, copies and DLL registration for each row of a module
    /// table.
    /// </summary>
    public class update
    {
        /// <summary>
        /// The messages collected during the last call to main, left for the caller to read once
        /// main has finished.
        /// </summary>
        public List<string> Errores { get; set; }

        /// <summary>
        /// The body contains no await, so it all runs synchronously on the caller's thread before
        /// the returned task completes. As in SysUpdate.update, null agPath and agModulo select
        /// automatic mode.
        /// </summary>
        public async Task main(DataTable agModulos, string agPath = null, string agModulo = null,DatosFtp Datosftp = null)
        {
            // A new list on each call, so messages from an earlier run are not carried over.
            Errores = new List<string>();
            if (agPath == null && agModulo == null)
            {
                try
                {

                    // One ftp instance is reused for every row.
                    var ftp = new ftp();

                    if (agModulos.Rows.Count > 0)
                    {
                        // Each row must have "ruta", "Modulo" and "versionModulo" columns, or
                        // reading them throws.
                        foreach (DataRow item in agModulos.Rows)
                        {

                            // A row with no "ruta" opens the configuration dialog and is then
                            // skipped; it is not retried after the dialog closes.
                            if (item["ruta"].ToString() == "" || item["ruta"].ToString() == null)
                            {
                                frnConfig ncon = new frnConfig();
                                ncon.Load += (sender, e) =>
                                {
                                    (sender as frnConfig).Visible = true;
                                };
                                ncon.ShowDialog();
                                continue;
                            }
                            else
                            {
                                // This call sits outside the inner try, so a download failure is
                                // caught only by the outer catch and stops all remaining rows.
                                // Example: Modulo "Calvidor40", versionModulo "2" and ruta
                                // "C:\App" fetch "Calvidor40/2/" into "C:\App\".
                                ftp.downloadDirectory(item["Modulo"].ToString() + "/" + item["versionModulo"].ToString() + "/", item["ruta"].ToString() + @"\", Datosftp.user, Datosftp.pass);
                                try
                                {
                                    // The parameters are reused to hold the current row's values;
                                    // the mode was already chosen above, so these assignments only
                                    // drive the module-specific steps below.
                                    agModulo = item["Modulo"].ToString();
                                    agPath = item["ruta"].ToString() + @"\";
                                    string carpetaSistema = "System32";

                                    // A SysWOW64 folder marks 64-bit Windows, so DLLs go there;
                                    // otherwise they go to System32.
                                    if (Directory.Exists(@"C:\Windows\SysWOW64"))
                                    {
                                        carpetaSistema = "SysWOW64";
                                    }


                                    // Calvidor40 also needs its batch folder, which is downloaded
                                    // before the DLL copy and the registration script run.
                                    if (agModulo == "Calvidor40")
                                    {
                                        ftp.downloadDirectory(item["Modulo"].ToString() + "/bat/", item["ruta"].ToString() + @"\bat\", Datosftp.user, Datosftp.pass);
                                        // With agPath "C:\App\" on 64-bit Windows this becomes:
                                        // copy /y "C:\App\Lib\*.*" "C:\Windows\SysWOW64".
                                        string copiarDll = "copy /y \"" + agPath + "Lib\\*.*\" \"C:\\Windows\\" + carpetaSistema + "\"";
                                        string batpath = agPath + @"bat\registro40wx64.bat";
                                        // cmd /C runs the copy and then the batch file; "&" runs
                                        // the batch even if the copy fails. The "runas" verb asks
                                        // for elevation when the process is started through the
                                        // shell.
                                        var startInfo = new ProcessStartInfo()
                                        {
                                            CreateNoWindow = false,
                                            FileName = "cmd.exe",
                                            Verb = "runas",
                                            Arguments = @"/C " + copiarDll + " & \"" + batpath + "\""
                                        };

                                        try
                                        {
                                            Process process = new Process { StartInfo = startInfo };
                                            process.Start();
                                            // Waiting for the command to finish keeps copying and
                                            // registration strictly one row at a time.
                                            process.WaitForExit();
                                            process.Dispose();
                                            // After a successful run the loop moves to the next
                                            // row. If an exception occurs instead, control reaches
                                            // the Calvidor30 check, which cannot match, so the
                                            // loop still moves on.
                                            continue;
                                        }
                                        catch (Exception e)
                                        {
                                            LogUpdate.escribirError(e);
                                            LogUpdate.write();
                                            Errores.Add(e.Message);
                                        }
                                       
                                    }

                                    // Calvidor30 copies the DLLs that sit directly in agPath and
                                    // then registers only Calvidor.dll.
                                    if (agModulo == "Calvidor30")
                                    {


                                        // With agPath "C:\App\" on 32-bit Windows this becomes:
                                        // copy /y "C:\App\*.dll" "C:\Windows\System32".
                                        string copiarDll = "copy /y \"" + agPath + "*.dll\" \"C:\\Windows\\" + carpetaSistema + "\"";
                                        string registrarDll = @"regsvr32 c:\windows\" + carpetaSistema + "\\Calvidor.dll";
                                        var startInfo = new ProcessStartInfo()
                                        {
                                            CreateNoWindow = false,
                                            FileName = "cmd.exe",
                                            Verb = "runas",
                                            Arguments = @"/C " + copiarDll + " & " + registrarDll
                                        };

                                        try
                                        {
                                            Process process = new Process { StartInfo = startInfo };
                                            process.Start();
                                            process.WaitForExit();
                                            process.Dispose();
                                            continue;
                                        }
                                        catch (Exception e)
                                        {
                                            LogUpdate.escribirError(e);
                                            LogUpdate.write();
                                            Errores.Add(e.Message);

                                        }

                                    }

                                }
                                catch (Exception e)
                                {
                                    // Catches a failure in one row's file steps so that the
                                    // remaining rows are still processed.
                                    LogUpdate.escribirError(e);
                                    LogUpdate.write();
                                    Errores.Add(e.Message);
                                }
                            }
                        }


                    }
                    else
                    {
                        // An empty table produces only this message, and no other work is done.
                        Errores.Add("No hay ningún modulo configurado, revise parametrización de en la base de datos ");
                    }

                }
                catch (Exception e)
                {
                    // Catches everything the inner handlers miss, including FTP download failures,
                    // and ends processing for the whole table.
                    LogUpdate.escribirError(e);
                    LogUpdate.write();
                    Errores.Add(e.Message);
                }

            }
            else
            {
                //update manual

                try
                {

                    // In manual mode "ruta" is the source folder and agPath is the destination;
                    // agModulo stays the caller's value for every row, so each row gets the same
                    // module-specific steps.
                    if (agModulos.Rows.Count > 0)
                    {
                        foreach (DataRow item in agModulos.Rows)
                        {

                            // Unlike automatic mode, a missing "ruta" only adds an error message
                            // and opens no dialog.
                            if (item["ruta"].ToString() == "" || item["ruta"].ToString() == null)
                            {
                                
                                Errores.Add("aplicacion no actualizada");
                                continue; 
                            }
                            else
                            {
                                try
                                {

                                    string carpetaSistema = "System32";
                                    // sysOrig is the folder the DLLs are copied from; it defaults
                                    // to agPath, and Calvidor40 switches it to agPath's Lib
                                    // subfolder.
                                    string sysOrig = agPath;
                                    if (Directory.Exists(@"C:\Windows\SysWOW64"))
                                    {
                                        carpetaSistema = "SysWOW64";
                                    }


                                    if (agModulo == "Calvidor40")
                                    {

                                        // agPath is expected without a trailing backslash, because
                                        // the lines below append "\Lib" and "\bat\...". For
                                        // example, "C:\App" gives "C:\App\Lib".
                                        copyfiles(item["ruta"].ToString(), agPath);
                                        sysOrig = agPath + @"\Lib";

                                        string copiarDll = "copy /y \"" + sysOrig + "\\*.*\" \"C:\\Windows\\" + carpetaSistema + "\"";
                                        string batpath = agPath + @"\bat\registro40wx64.bat";
                                        var startInfo = new ProcessStartInfo()
                                        {
                                            CreateNoWindow = false,
                                            FileName = "cmd.exe",
                                            Verb = "runas",
                                            Arguments = @"/C " + copiarDll + " & \"" + batpath + "\""
                                        };

                                        try
                                        {
                                            Process process = new Process { StartInfo = startInfo };
                                            process.Start();
                                            process.WaitForExit();
                                            process.Dispose();
                                            continue;
                                        }
                                        catch (Exception e)
                                        {
                                            LogUpdate.escribirError(e);
                                            LogUpdate.write();
                                            Errores.Add(e.Message);
                                        }

                                    }
                                    else
                                    {
                                        if (agModulo == "Calvidor30")
                                        {

                                            // Copies the module files into agPath first, so the
                                            // DLL copy below picks up the new versions.
                                            copyfiles(item["ruta"].ToString(), agPath);
                                            string copiarDll = "copy /y \"" + sysOrig + "\\*.dll\" \"C:\\Windows\\" + carpetaSistema + "\"";
                                            string registrarDll = @"regsvr32 c:\windows\" + carpetaSistema + "\\Calvidor.dll";
                                            var startInfo = new ProcessStartInfo()
                                            {
                                                CreateNoWindow = false,
                                                FileName = "cmd.exe",
                                                Verb = "runas",
                                                Arguments = @"/C " + copiarDll + " & " + registrarDll
                                            };

                                            try
                                            {
                                                Process process = new Process { StartInfo = startInfo };
                                                process.Start();
                                                process.WaitForExit();
                                                process.Dispose();
                                                continue;
                                            }
                                            catch (Exception e)
                                            {
                                                LogUpdate.escribirError(e);
                                                LogUpdate.write();
                                                Errores.Add(e.Message);

                                            }
                                        }
                                        else
                                        {
                                            // Any other module only has its files copied, with no
                                            // system copy or registration.
                                            copyfiles(item["ruta"].ToString(), agPath);

                                        }
                                    }

                                }
                                catch (Exception e)
                                {
                                    LogUpdate.escribirError(e);
                                    LogUpdate.write();
                                    Errores.Add(e.Message);
                                }
                            }
                        }


                    }
                    else
                    {
                        Errores.Add("No hay ningún modulo configurado, revise parametrización de en la base de datos ");
                    }

                }
                catch (Exception e)
                {
                    LogUpdate.escribirError(e);
                    LogUpdate.write();
                    Errores.Add(e.Message);
                }
            }

        }


        #region rareza con el dll

        /// <summary>
        /// Tries to open the file for exclusive read/write access; an IOException such as a sharing
        /// violation counts as in use. Other exception types reach the caller.
        /// </summary>
        protected virtual bool IsFileinUse(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                // The stream is closed in every case, so the check itself does not leave the file
                // locked.
                if (stream != null)
                    stream.Close();
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Copies only the top-level files of the source folder; subfolders are not copied.
        /// Existing files are overwritten, and a file that cannot be opened is first renamed aside.
        /// </summary>
        private void copyfiles(string agpathOrigenfiles, string agPathDestino)
        {
            foreach (var newPath in Directory.GetFiles(agpathOrigenfiles))
            {

                var path = Path.Combine(agPathDestino, Path.GetFileName(newPath));
                // The backup name puts "old" before the extension: "Calvidor.dll" becomes
                // "Calvidorold.dll" in the destination folder.
                string pathold = Path.Combine(agPathDestino, Path.GetFileNameWithoutExtension(newPath) + "old" + Path.GetExtension(newPath));
                // An earlier backup is deleted first, because File.Move throws if its target
                // already exists.
                if (File.Exists(pathold))
                {
                    File.Delete(pathold);
                }

                if (File.Exists(path))
                {
                    var fileinfo = new FileInfo(path);

                    // When the file cannot be opened, renaming it frees its name so that the new
                    // copy can still be written to the original path.
                    if (IsFileinUse(fileinfo))
                    {
                        File.Move(path, pathold);
                        File.Copy(newPath, path, true);
                    }
                    else
                    {
                        File.Copy(newPath, path, true);
                    }

                }
                else
                {
                    // The file is new to the destination, so it is copied straight in.
                    File.Copy(newPath, path, true);
                }
            }
        }
    }
}
