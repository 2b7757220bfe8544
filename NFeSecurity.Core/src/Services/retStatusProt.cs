/*
 * Status and message pair, as GetStatusProt answers it.
 */
namespace NFeSecurity.Core.Services
{
    public class retStatusProt
    {
        public string status { get; set; }
        public string msg { get; set; }
    }
}
