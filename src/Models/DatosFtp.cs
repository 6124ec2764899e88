/*
 * Holds the FTP user and password handed to the update.
 */
namespace SW_CalvidorUpdate.Models
{
    public class DatosFtp
    {
        public string user { get; set; }
        public string pass { get; set; }
    }
}
