/*
 * Reads and writes the Configuracion table through the connection string of that name in the
 * application config. listar loads each module with its version and route, and guardar writes back
 * only the routes. Both catch any exception, log it, flush the log at once and report failure as
 * null or false.
 */
using MySqlConnector;
using System;
using System.Configuration;
using System.Data;

namespace SW_CalvidorUpdate.Classes
{
    public class Configuracion
    {
        private static string conexion
        {
            get { return ConfigurationManager.ConnectionStrings["Configuracion"].ConnectionString; }
        }

        public static DataTable listar()
        {
            try
            {
                var tabla = new DataTable();
                // The adapter opens and closes the connection itself. The table gets the columns
                // Modulo, versionModulo and ruta.
                new MySqlDataAdapter("SELECT Modulo, versionModulo, ruta FROM Configuracion", conexion).Fill(tabla);
                return tabla;
            }
            catch (Exception e)
            {
                LogUpdate.escribirError(e);
                LogUpdate.write();
                return null;
            }
        }

        public static bool guardar(DataTable agModulos)
        {
            try
            {
                using (var con = new MySqlConnection(conexion))
                {
                    con.Open();
                    // Each row runs one UPDATE on the same open connection, keyed by Modulo. There
                    // is no transaction, so rows updated before a failing one stay written when
                    // false is returned.
                    foreach (DataRow item in agModulos.Rows)
                    {
                        var cmd = new MySqlCommand("UPDATE Configuracion SET ruta = @ruta WHERE Modulo = @Modulo", con);
                        cmd.Parameters.AddWithValue("@ruta", item["ruta"]);
                        cmd.Parameters.AddWithValue("@Modulo", item["Modulo"]);
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LogUpdate.escribirError(e);
                LogUpdate.write();
                return false;
            }
        }
    }
}
