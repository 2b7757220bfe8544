/*
 * Creates remote service clients and sets process-wide HTTP settings from appSettings.
 * GetNfCeServiceClient builds a new client on every call and points it at UrlRemota. The client's
 * other settings are left as the client's configuration defines them. SetProxy runs once at
 * startup, before any client is created.
 */
using System.Configuration;

using System.Net;
using NfceServiceHost.NfceProxy;
using System.ServiceModel;

namespace NfceServiceHost.Soa
{
    public static class FabricaServico
    {
        public static NFCeServiceClient GetNfCeServiceClient()
        {
            var nf = new NFCeServiceClient();
            // UrlRemota is read on every call, so a value refreshed from the watched config file
            // applies to the next client. A missing value makes the EndpointAddress constructor
            // throw.
            nf.Endpoint.Address = new EndpointAddress(ConfigurationManager.AppSettings["UrlRemota"]);
            return nf;
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(FabricaServico));

        public static void SetProxy()
        {
            using (log4net.NDC.Push("FabricaServico.SetProxy"))
            {
                var proxyAddress = ConfigurationManager.AppSettings["ProxyAddress"];
                // Without a ProxyAddress the default proxy is left unchanged. Only the binding and
                // Expect100Continue steps below run.
                if (!string.IsNullOrWhiteSpace(proxyAddress))
                {
                    Log.InfoFormat("ProxyAddress: {0}", proxyAddress);

                    // Local addresses bypass the proxy unless BypassProxyOnLocal says otherwise.
                    // bool.Parse accepts only "true" or "false", in any case, and throws on other
                    // text.
                    var bypass = true;
                    var proxyBypassOnLocal = ConfigurationManager.AppSettings["BypassProxyOnLocal"];
                    if (!string.IsNullOrWhiteSpace(proxyBypassOnLocal))
                    {
                        bypass = bool.Parse(proxyBypassOnLocal);
                        Log.InfoFormat("BypassProxyOnLocal: {0}", bypass);
                    }

                    var myProxy = new WebProxy(proxyAddress, bypass);

                    var user = ConfigurationManager.AppSettings["ProxyUser"];
                    var domain = ConfigurationManager.AppSettings["ProxyDomain"];
                    var passwd = ConfigurationManager.AppSettings["ProxyPasswd"];

                    // Credentials are attached only when ProxyUser is set. ProxyDomain chooses the
                    // constructor that also takes a domain.
                    if (!string.IsNullOrWhiteSpace(user))
                    {
                        Log.InfoFormat("ProxyUser: {0}", user);
                        if (string.IsNullOrWhiteSpace(domain))
                        {
                            Log.Info("com Password");
                            myProxy.Credentials = new NetworkCredential(user, passwd);
                        }
                        else
                        {
                            Log.Info("com Password e Dominio");
                            myProxy.Credentials = new NetworkCredential(user, passwd, domain);
                        }
                    }

                    // Replaces the proxy for the whole process, so every later web request,
                    // including the remote service clients, goes through it.
                    WebRequest.DefaultWebProxy = myProxy;
                }

                var binding = new BasicHttpBinding("ClientBindingConfig");
                binding.UseDefaultWebProxy = true;

                // POST bodies are sent at once instead of first waiting for a 100-Continue reply.
                // The setting applies process-wide.
                ServicePointManager.Expect100Continue = false;
            }
        }
    }
}
