/*
 * Runs the update from the command line. Two arguments are the FTP user and password, for the
 * automatic mode with no path or module. Six are server, database, user, password, path and
 * module, for the manual mode. Any other count prints the usage line.
 */
using SW_CalvidorUpdate.Classes;
using SW_CalvidorUpdate.Models;
using System;

namespace SW_CalvidorUpdate.Example
{
    //Hace la parte del programa Calvidor que carga SysUpdate por COM
    class Program
    {
        static void Main(string[] args)
        {
            var sysUpdate = new SysUpdate();
            if (args.Length == 2)
            {
                sysUpdate.update(null, null, new DatosFtp { user = args[0], pass = args[1] });
            }
            else if (args.Length == 6)
            {
                sysUpdate.DatosConexion(args[0], args[1], args[2], args[3]);
                sysUpdate.update(args[4], args[5]);
            }
            else
            {
                Console.WriteLine("example FTPUSER FTPPASS | example SERVIDOR DB USU CLAVE PATH MODULO");
            }
        }
    }
}
