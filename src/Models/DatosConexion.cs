/*
 * Holds the server, database, user and password that ConfiguracionTer.listarTer turns into a
 * connection string.
 */
namespace SW_CalvidorUpdate.Models
{
    public class DatosConexion
    {
        public string servidor;
        public string db;
        public string usu;
        public string clave;

        public DatosConexion(string cnservidor, string cndb, string cnusu, string cnclave)
        {
            servidor = cnservidor;
            db = cndb;
            usu = cnusu;
            clave = cnclave;
        }
    }
}
