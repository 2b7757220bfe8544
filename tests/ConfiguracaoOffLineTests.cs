/*
 * Checks how OffLineRepository stores and reads the offline settings. Each step runs through
 * NovoDominio, so it starts with the repository's cache empty and must read
 * ConfiguracaoOffLine.config from disk, as a restarted process would. The tests rely on that file
 * being shared between the steps.
 */
using NFeSecurity.Core.Domain;
using NFeSecurity.Core.Domain.Repository;
using Xunit;

namespace NFCeServiceHost.Tests
{
    /// <summary>
    /// Each test runs in a new AppDomain, so the repository's cached settings start empty.
    /// </summary>
    public class ConfiguracaoOffLineTests
    {
        /// <summary>
        /// SetFaixa marks these settings dirty, and that decides whose numbers win when the
        /// repository stores newer settings over them.
        /// </summary>
        static ConfiguracaoOffLine Configuracao(string token, int serie, int numero)
        {
            var cfg = new ConfiguracaoOffLine { Cnpj = "11222333000181", tpAmb = "2", Token = token, FaixaInicialSerieContingencia = 900 };
            cfg.SetFaixa(serie, numero);
            return cfg;
        }

        [Fact]
        public void StoringNewSettingsKeepsTheHigherLocalNumbers()
        {
            NovoDominio.Executar(() =>
            {
                var rep = new OffLineRepository();
                var local = Configuracao("000001|CSC", 900, 15);
                local.SetFaixa(901, 2);
                rep.ArmazenarConfiguracao(local);

                // The local settings hold 900→15 and 901→2 and are dirty; the remote ones bring
                // 900→10 and 901→7.
                var remota = new ConfiguracaoOffLine { Token = "000001|CSC" };
                remota.UltDocSeries.Add(new UltDocSerie { Serie = 900, Numero = 10 });
                remota.UltDocSeries.Add(new UltDocSerie { Serie = 901, Numero = 7 });
                rep.ArmazenarConfiguracao(remota);

                // The higher number of each serie is kept: the local 15 beats the remote 10, and
                // the remote 7 beats the local 2. Serie 902 is in neither list, so GetFaixa gives
                // 0.
                Assert.Equal(15, rep.ObterConfiguracao().GetFaixa(900));
                Assert.Equal(7, rep.ObterConfiguracao().GetFaixa(901));
                Assert.Equal(0, rep.ObterConfiguracao().GetFaixa(902));
            });
            NovoDominio.Executar(() =>
            {
                // Settings only read from the file are not dirty: the remote's numbers win.
                var rep = new OffLineRepository();
                // In a new domain, reading 15 back proves that the merged numbers were written to
                // the file.
                Assert.Equal(15, rep.ObterConfiguracao().GetFaixa(900));
                var remota = new ConfiguracaoOffLine { Token = "000001|CSC" };
                remota.UltDocSeries.Add(new UltDocSerie { Serie = 900, Numero = 3 });
                rep.ArmazenarConfiguracao(remota);
                Assert.Equal(3, rep.ObterConfiguracao().GetFaixa(900));
            });
        }

        [Fact]
        public void SettingsFileRoundTripAndBlankTokenReadsAsAbsent()
        {
            NovoDominio.Executar(() =>
            {
                // Written in one domain and read in the next, so every value asserted below must
                // come from the file.
                new OffLineRepository().ArmazenarConfiguracao(Configuracao("000001|CSC-VALOR", 900, 15));
            });
            NovoDominio.Executar(() =>
            {
                var cfg = new OffLineRepository().ObterConfiguracao();
                Assert.Equal(15, cfg.GetFaixa(900));
                Assert.Equal(900, cfg.FaixaInicialSerieContingencia);
                Assert.False(cfg.IsDirty());
                // The token "000001|CSC-VALOR" splits at the bar into the id 000001 and the value
                // CSC-VALOR.
                Assert.Equal("000001", cfg.ObterTokenNbr());
                Assert.Equal("CSC-VALOR", cfg.ObterTokenVal());

                new OffLineRepository().ArmazenarConfiguracao(Configuracao(" ", 900, 15));
            });
            // A token of only a space was stored, and the next read gives null instead of
            // settings.
            NovoDominio.Executar(() => Assert.Null(new OffLineRepository().ObterConfiguracao()));
        }
    }
}
