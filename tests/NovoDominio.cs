using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace NFCeServiceHost.Tests
{
    /// <summary>
    /// Runs a test in a new AppDomain, as a new start of the program: its own statics, its own
    /// copy of the test folder (one per test, so no offline store is shared with another), and
    /// the tests' config with the given appSettings added. The domain stays loaded: Mono crashes
    /// unloading one whose WCF hosts ran.
    /// </summary>
    static class NovoDominio
    {
        public static void Executar(CrossAppDomainDelegate teste, string appSettings = "", [CallerMemberName] string pasta = null)
        {
            var origem = AppDomain.CurrentDomain.BaseDirectory;
            var destino = Path.Combine(origem, "Dominios", pasta);
            // The program's files and the schemas; the offline settings of the test folder stay there.
            foreach (var arquivo in Directory.GetFiles(origem).Concat(Directory.GetFiles(Path.Combine(origem, "schemas"), "*", SearchOption.AllDirectories))
                .Where(a => Path.GetFileName(a) != "ConfiguracaoOffLine.config"))
            {
                var copia = Path.Combine(destino, arquivo.Substring(origem.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(copia));
                File.Copy(arquivo, copia, true);
            }
            var config = Path.GetTempFileName();
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("</appSettings>", appSettings + "</appSettings>"));
            var setup = new AppDomainSetup { ApplicationBase = destino, ConfigurationFile = config };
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
