/*
 * Copies a remote FTP directory tree into a local folder. downloadDirectory lists the remote
 * directory and creates the local folder. It then downloads each file and recurses into each
 * subdirectory. pedir sends every request to the ServidorFtp address with the given credentials.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;

namespace SW_CalvidorUpdate.Classes
{
    public class ftp
    {
        //direccion del servidor, p. ej. ftp://servidor:21/
        private readonly string servidor = ConfigurationManager.AppSettings["ServidorFtp"];

        private FtpWebResponse pedir(string remoto, string metodo, string user, string pass)
        {
            // remoto is appended to servidor unchanged. Directory paths therefore need a trailing
            // /, because names are appended to them directly.
            var request = (FtpWebRequest)WebRequest.Create(servidor + remoto);
            request.Method = metodo;
            request.Credentials = new NetworkCredential(user, pass);
            return (FtpWebResponse)request.GetResponse();
        }

        public void downloadDirectory(string remoteDir, string localDir, string user, string pass)
        {
            var lineas = new List<string>();
            // The whole listing is read and its response closed before any download request
            // starts.
            using (var response = pedir(remoteDir, WebRequestMethods.Ftp.ListDirectoryDetails, user, pass))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string linea;
                while ((linea = reader.ReadLine()) != null)
                {
                    lineas.Add(linea);
                }
            }

            //la ruta llega con separadores de Windows
            string carpeta = localDir.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(carpeta);

            foreach (var linea in lineas)
            {
                // Takes the ninth space-separated field of a Unix-style listing line as the name.
                // The split limit of 9 keeps a name that contains spaces in one piece, and lines
                // starting with d are directories.
                var nombre = linea.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries)[8];
                if (linea.StartsWith("d"))
                {
                    downloadDirectory(remoteDir + nombre + "/", localDir + nombre + @"\", user, pass);
                }
                else
                {
                    using (var response = pedir(remoteDir + nombre, WebRequestMethods.Ftp.DownloadFile, user, pass))
                    using (var archivo = File.Create(Path.Combine(carpeta, nombre)))
                    {
                        response.GetResponseStream().CopyTo(archivo);
                    }
                }
            }
        }
    }
}
