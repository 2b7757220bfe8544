// Starts the stand-in for the remote NFC-e service at its UrlRemota; Ctrl-C stops it.
using System;
using System.Threading;

namespace NfceRemoto
{
    static class Program
    {
        static void Main()
        {
            using (var host = NfceRemoto.Iniciar())
            {
                Console.WriteLine("NFC-e remoto (stand-in) em {0}", host.BaseAddresses[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
