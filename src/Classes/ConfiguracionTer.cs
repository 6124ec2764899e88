/*
 * Reads the route of one module from ConfiguracionTer. It connects with the server, database, user
 * and password it is given rather than the config file. On any exception it logs, flushes the log
 * and returns null.
 */
using MySqlConnector;
using SW_CalvidorUpdate.Models;
using System;
using System.Data;

namespace SW_CalvidorUpdate.Classes
{
    public class ConfiguracionTer
    {
        public static DataTable listarTer(string modulo, DatosConexion con)
        {
            try
            {
                // The builder escapes each value, so a password containing ; stays a single value.
                var conexion = new MySqlConnectionStringBuilder { Server = con.servidor, Database = con.db, UserID = con.usu, Password = con.clave }.ConnectionString;
                var adaptador = new MySqlDataAdapter("SELECT Modulo, ruta FROM ConfiguracionTer WHERE Modulo = @Modulo", conexion);
                adaptador.SelectCommand.Parameters.AddWithValue("@Modulo", modulo);
                var tabla = new DataTable();
                adaptador.Fill(tabla);
                return tabla;
            }
            catch (Exception e)
            {
                LogUpdate.escribirError(e);
                LogUpdate.write();
                return null;
            }
        }
    }
}
