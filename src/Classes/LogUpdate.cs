/*
 * Collects error messages and stack traces in one shared static buffer. write appends that buffer
 * to LogUpdate.txt and empties it, so an error reaches the file only when write follows
 * escribirError.
 */
using System;
using System.IO;
using System.Text;

namespace SW_CalvidorUpdate.Classes
{
    public static class LogUpdate
    {
        //archivo de log junto al programa que carga la libreria
        private static readonly string archivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogUpdate.txt");

        private static readonly StringBuilder errores = new StringBuilder();

        public static void escribirError(Exception e)
        {
            errores.AppendLine(DateTime.Now + " " + e.Message);
            errores.AppendLine(e.StackTrace);
        }

        public static void write()
        {
            File.AppendAllText(archivo, errores.ToString());
            errores.Clear();
        }
    }
}
