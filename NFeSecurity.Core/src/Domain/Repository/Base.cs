/*
 * Shared names for the repository's subfolders under the application directory, and the file
 * suffixes appended to a 44-digit key.
 */
namespace NFeSecurity.Core.Domain.Repository
{
    public class Base
    {
        public enum Destino { Erro, OffLine, Enviado }

        public const string DirNameLog = "logs";
        public const string DirNameError = "Xml.Error";
        public const string DirNameXml = "Xml.Offline";
        public const string DirSaveXml = "Xml.Enviados";

        public const string ExtAut = "-aut.xml";
        public const string ExtCan = "-can.xml";
    }
}
