using System;
using System.IO;
using Xunit;

namespace NFCeServiceHost.Tests
{
    /// <summary>
    /// Runs a test in a new AppDomain of the test folder, as a new start of the program: its own
    /// statics, and the tests' config with the given appSettings added. The domain stays loaded:
    /// Mono crashes unloading one whose WCF hosts ran.
    /// </summary>
    static class NovoDominio
    {
        public static void Executar(CrossAppDomainDelegate teste, string appSettings = "")
        {
            var config = Path.GetTempFileName();
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("</appSettings>", appSettings + "</appSettings>"));
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            var dominio = AppDomain.CreateDomain("teste", null, setup);
            try
            {
                dominio.DoCallBack(new Teste { Acao = teste }.Executar);
                // xunit's assertion failures cannot cross domains: their text comes back instead.
                var falha = (string)dominio.GetData("falha");
                if (falha != null) Assert.Fail(falha);
            }
            finally
            {
                File.Delete(config);
            }
        }

        [Serializable]
        class Teste
        {
            public CrossAppDomainDelegate Acao;

            public void Executar()
            {
                try
                {
                    Acao();
                }
                catch (Exception ex)
                {
                    AppDomain.CurrentDomain.SetData("falha", ex.ToString());
                }
            }
        }
    }
}
