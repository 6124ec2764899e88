/*
 * Integration tests that drive the whole update against the shared database and FTP root. Each
 * test starts with empty Configuracion and ConfiguracionTer tables, no command log and its own
 * temporary folder. It then arranges files and rows, runs SysUpdate or update.main, and checks
 * copied files, saved rows, returned errors and the commands logged for cmd.exe.
 */
using MySqlConnector;
using SW_CalvidorUpdate.Classes;
using SW_CalvidorUpdate.Forms;
using SW_CalvidorUpdate.Models;
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SW_CalvidorUpdate.Tests
{
    //Necesita los servicios que arranca tests/run: MariaDB, FTP en 127.0.0.1:2121 sobre /tmp/calvidor-ftp y Xvfb
    public class PruebasUpdate
    {
        const string raizFtp = "/tmp/calvidor-ftp/";
        const string cmdLog = "/tmp/cmd.exe.log";
        static readonly string cadena = ConfigurationManager.ConnectionStrings["Configuracion"].ConnectionString;
        static readonly DatosFtp datosFtp = new DatosFtp { user = "calvidor", pass = "calvidor" };
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh folder.
        /// </summary>
        readonly string carpeta = Path.Combine(Path.GetTempPath(), "calvidor-" + Guid.NewGuid().ToString("N"));

        public PruebasUpdate()
        {
            // Runs before every test. Parallel runs are disabled because all tests share these
            // tables, the FTP root and the command log.
            sql("DELETE FROM Configuracion; DELETE FROM ConfiguracionTer");
            File.Delete(cmdLog);
            Directory.CreateDirectory(carpeta);
        }

        static void sql(string texto, params object[] valores)
        {
            using (var con = new MySqlConnection(cadena))
            {
                con.Open();
                var cmd = new MySqlCommand(texto, con);
                for (int i = 0; i < valores.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, valores[i]);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates missing parent folders and returns the file's folder, which the tests use as a
        /// source route.
        /// </summary>
        static string escribir(string ruta, string texto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.WriteAllText(ruta, texto);
            return Path.GetDirectoryName(ruta);
        }

        /// <summary>
        /// Waits on main synchronously and returns the instance so Errores can be checked.
        /// </summary>
        static update correr(DataTable modulos, string path = null, string modulo = null)
        {
            var actualizar = new update();
            actualizar.main(modulos, path, modulo, datosFtp).Wait();
            return actualizar;
        }

        static DataTable listarTer(string modulo)
        {
            var b = new MySqlConnectionStringBuilder(cadena);
            //usuario de tests/run con ; en la clave
            return ConfiguracionTer.listarTer(modulo, new DatosConexion(b.Server, b.Database, "terminal", "ter;minal"));
        }

        [Fact]
        public void UpdateAutomaticoBajaLosModulosPorFtp()
        {
            // Version files sit under module/version and the bat folder directly under the module.
            // The rows below set versions 2 and 7 and one local route per module.
            escribir(raizFtp + "Calvidor40/2/Calvidor40.exe", "v2");
            escribir(raizFtp + "Calvidor40/2/Lib/uno.dll", "lib");
            escribir(raizFtp + "Calvidor40/bat/registro40wx64.bat", "bat");
            escribir(raizFtp + "Calvidor30/7/Calvidor.dll", "v7");
            sql("INSERT INTO Configuracion VALUES ('Calvidor40', '2', @p0), ('Calvidor30', '7', @p1)", carpeta + "/c40", carpeta + "/c30");

            new SysUpdate().update(null, null, datosFtp);

            // The version's files, Lib included, and the module's bat folder all end up in the
            // module route.
            Assert.Equal("v2", File.ReadAllText(carpeta + "/c40/Calvidor40.exe"));
            Assert.Equal("lib", File.ReadAllText(carpeta + "/c40/Lib/uno.dll"));
            Assert.Equal("bat", File.ReadAllText(carpeta + "/c40/bat/registro40wx64.bat"));
            Assert.Equal("v7", File.ReadAllText(carpeta + "/c30/Calvidor.dll"));
            //Mono quita las comillas y las \ fuera de ellas de la linea que recibe cmd.exe
            var comandos = File.ReadAllText(cmdLog);
            // For the first module, the Lib files are copied to System32 and the bat runs in the
            // same command; the second module copies its dll files and calls regsvr32.
            Assert.Contains("/C copy /y " + carpeta + @"/c40\Lib\*.* C:\Windows\System32 & " + carpeta + @"/c40\bat\registro40wx64.bat", comandos);
            Assert.Contains("/C copy /y " + carpeta + @"/c30\*.dll C:\Windows\System32 & regsvr32", comandos);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SinRutaLaVentanaDeConfiguracionGuardaYSigueConElUpdate(bool conFtp)
        {
            escribir(raizFtp + "Modulo1/1/a.txt", "a");
            sql("INSERT INTO Configuracion VALUES ('Modulo1', '1', NULL)");
            // A WinForms timer ticks only through a message loop, here the loop of the
            // configuration window opened while update runs. It waits for that window, writes the
            // route into its table and clicks Guardar.
            var reloj = new Timer { Interval = 100 };
            reloj.Tick += (sender, e) =>
            {
                var config = Application.OpenForms.OfType<frnConfig>().FirstOrDefault();
                if (config == null)
                {
                    return;
                }
                reloj.Stop();
                var grilla = config.Controls.OfType<DataGridView>().Single();
                ((DataTable)grilla.DataSource).Rows[0]["ruta"] = carpeta;
                config.Controls.OfType<Button>().Single().PerformClick();
            };
            reloj.Start();

            // With ftp null the window only saves; with credentials it goes on to the progress
            // dialog and the download.
            new SysUpdate().update(null, null, conFtp ? datosFtp : null);

            Assert.Equal(carpeta, Configuracion.listar().Rows[0]["ruta"]);
            // a.txt from version 1 arrives only when FTP data was given.
            Assert.Equal(conFtp, File.Exists(carpeta + "/a.txt"));
        }

        [Fact]
        public void UpdateManualCopiaDesdeLaCarpetaDelTerminal()
        {
            var origen = escribir(carpeta + "/nuevo/Calvidor.dll", "nuevo");
            sql("INSERT INTO ConfiguracionTer VALUES ('Calvidor30', @p0)", origen);
            var b = new MySqlConnectionStringBuilder(cadena);
            var sysUpdate = new SysUpdate();
            sysUpdate.DatosConexion(b.Server, b.Database, b.UserID, b.Password);

            sysUpdate.update(carpeta, "Calvidor30");

            Assert.Equal("nuevo", File.ReadAllText(carpeta + "/Calvidor.dll"));
            // The copy and registration use the target folder, not the source folder.
            Assert.StartsWith("/C copy /y " + carpeta + @"\*.dll C:\Windows\System32 & regsvr32", File.ReadAllText(cmdLog));
        }

        [Fact]
        public void UpdateAutomaticoSinModulosOSinVersionEnElFtpDaError()
        {
            // With no rows, the only error says that no module is configured.
            Assert.StartsWith("No hay ningún modulo configurado", correr(Configuracion.listar()).Errores.Single());

            sql("INSERT INTO Configuracion VALUES ('Calvidor40', 'noexiste', @p0)", carpeta);
            // A version missing on the FTP gives one error that also appears in the log file, and
            // no command runs.
            var error = correr(Configuracion.listar()).Errores.Single();
            Assert.Contains(error, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogUpdate.txt")));
            Assert.False(File.Exists(cmdLog));
        }

        [Fact]
        public void UpdateManualSinRutaNoActualiza()
        {
            // A NULL route yields exactly this one error.
            sql("INSERT INTO ConfiguracionTer VALUES ('Calvidor30', NULL)");

            Assert.Equal(new[] { "aplicacion no actualizada" }, correr(listarTer("Calvidor30"), carpeta, "Calvidor30").Errores);
        }

        [Fact]
        public void UpdateManualRenombraElArchivoEnUso()
        {
            var origen = escribir(carpeta + "/nuevo/app.exe", "nuevo");
            escribir(carpeta + "/app.exe", "viejo");
            sql("INSERT INTO ConfiguracionTer VALUES ('Otro', @p0)", origen);

            // The old file stays open with read sharing during the update, which must still finish
            // with no errors.
            using (File.Open(carpeta + "/app.exe", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Empty(correr(listarTer("Otro"), carpeta, "Otro").Errores);
            }

            // The file in use is renamed by adding old before its extension, and the new file
            // takes its name.
            Assert.Equal("viejo", File.ReadAllText(carpeta + "/appold.exe"));
            Assert.Equal("nuevo", File.ReadAllText(carpeta + "/app.exe"));
        }
    }
}
