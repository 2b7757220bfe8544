/*
 * Stores the offline configuration and offline documents as files under the application base
 * directory. The configuration is read from ConfiguracaoOffLine.config with XmlSerializer and
 * cached in a static field shared by all instances. ArmazenarConfiguracao writes and replaces that
 * cache, and PersistirConfiguracao rewrites the cached object to the file. Documents live in
 * Xml.Offline, named by key plus "-aut.xml" or "-can.xml"; ExistsDoc finds them by key, and
 * MoverDocumento moves them to Xml.Error or Xml.Enviados with a timestamp prefix. Each destination
 * folder is created on first use.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace NFeSecurity.Core.Domain.Repository
{
    public class OffLineRepository : IOffLineRepository
    {
        private readonly object _LockObject = new object();
        /// <summary>
        /// Null means either not loaded yet or loaded without a token; in both cases the next
        /// ObterConfiguracao reads the file again.
        /// </summary>
        private static ConfiguracaoOffLine configuracaoOffLine = null;

        public ConfiguracaoOffLine ObterConfiguracao()
        {
            if (configuracaoOffLine!=null)
                return configuracaoOffLine;

            using (var xmlReader = new XmlTextReader(ObterNomeArquivoConfiguracao()))
            {
                try
                {
                    var xmlSerializer = new XmlSerializer(typeof(ConfiguracaoOffLine));
                    var conf = (ConfiguracaoOffLine)xmlSerializer.Deserialize(xmlReader);
                    // A configuration with a blank Token counts as absent: null is returned and
                    // nothing is cached.
                    configuracaoOffLine = string.IsNullOrWhiteSpace(conf.Token) ? null : conf;
                }
                catch
                {
                    // Any read or deserialization failure, such as a missing file, yields null.
                    return null;
                }
                return configuracaoOffLine;
            }
        }

        /// <summary>
        /// Writes the cached object over the file, including number ranges advanced in memory by
        /// SetFaixa; FileMode.Create truncates any earlier content.
        /// </summary>
        public void PersistirConfiguracao()
        {
            lock (_LockObject)
            {
                using (var fileStream = File.Open(ObterNomeArquivoConfiguracao(), FileMode.Create))
                {
                    var xmlWriterSettings = new XmlWriterSettings {Indent = true, Encoding = System.Text.Encoding.UTF8};

                    using (var xmlWriter = XmlWriter.Create(fileStream, xmlWriterSettings))
                    {
                        var xmlSerializer = new XmlSerializer(typeof (ConfiguracaoOffLine));

                        xmlSerializer.Serialize(xmlWriter, configuracaoOffLine);
                    }
                }
            }
        }

        public void ArmazenarConfiguracao(ConfiguracaoOffLine configuracao)
        {
            lock (_LockObject)
            {
                // ao menos os numeros de doct aut, são obtidos a cada devolução de aut, então manter os 
                // novos valores mais altos já que pode ser que nunca tenha chamado o api, mas varias aut ocorreram
                if (configuracaoOffLine != null && configuracaoOffLine.IsDirty())
                {
                    // Only series present in the incoming config are compared. For example, cached
                    // series 900 at 57 and incoming at 50 makes the incoming value 57, so numbers
                    // already issued offline are not handed out again.
                    foreach (var serie in configuracao.GetSeries())
                    {
                        var serieDaEmpresa = configuracaoOffLine.GetFaixa(serie);
                        if (serieDaEmpresa > configuracao.GetFaixa(serie))
                        {
                            configuracao.SetFaixa(serie, serieDaEmpresa);
                        }
                    }
                }

                using (var fileStream = File.Open(ObterNomeArquivoConfiguracao(), FileMode.Create))
                {
                    var xmlWriterSettings = new XmlWriterSettings {Indent = true, Encoding = System.Text.Encoding.UTF8};

                    using (var xmlWriter = XmlWriter.Create(fileStream, xmlWriterSettings))
                    {
                        var xmlSerializer = new XmlSerializer(typeof (ConfiguracaoOffLine));

                        xmlSerializer.Serialize(xmlWriter, configuracao);
                    }
                }
                // The cache switches to the merged incoming object only after the file write
                // succeeds.
                configuracaoOffLine = configuracao;
            }
        }

        public string ObterNomeArquivoConfiguracao()
        {
            // The config file sits in the AppDomain base directory, beside the application
            // binaries.
            return Path.Combine(ObterPathAplicacao(), "ConfiguracaoOffLine.config");
        }

        public System.Collections.Generic.IEnumerable<string> ListarDocsComErro()
        {
            // Full paths of every file in the error folder, in the order GetFiles returns them.
            var diretorio = new DirectoryInfo(ObterPathDestino(Base.Destino.Erro));
            var arquivos = from arquivo in diretorio.GetFiles()
                           select arquivo.FullName;

            return arquivos;
        }

        public System.Collections.Generic.IEnumerable<string> ListarDocumentos()
        {
            // Lists every offline file, authorizations and cancellations alike.
            var diretorio = new DirectoryInfo(ObterPathDestino(Base.Destino.OffLine));
            var arquivos = from arquivo in diretorio.GetFiles()
                           select arquivo.FullName;

            return arquivos;
        }

        /// <summary>
        /// Returns the offline file path with the highest string order among those ending in ext,
        /// or null when there are none. Because names start with the key, this is the largest key
        /// with that suffix.
        /// </summary>
        public string GetLastDoc(string ext)
        {
            var diretorio = new DirectoryInfo(ObterPathDestino(Base.Destino.OffLine));
            var arquivos = from arquivo in diretorio.GetFiles("*" + ext)
                           select arquivo.FullName;
            return arquivos.OrderByDescending(x=>x).FirstOrDefault();
        }

        /// <summary>
        /// Reads the whole file as text; File.OpenText defaults to UTF-8.
        /// </summary>
        public string ObterDocumento(string arquivo)
        {
            using (var reader = File.OpenText(arquivo))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Saved as key + "-aut.xml" using the current key, so it must run after any key change; an
        /// existing file of that name is overwritten. No indentation is added.
        /// </summary>
        public void ArmazenarDocumento(DocumentoFiscal documento)
        {
            var diretorio = ObterPathDestino(Base.Destino.OffLine);

            using (var status = File.CreateText(Path.Combine(diretorio, GetNomeAut(documento.ChaveDocumento.ObterChave()))))
            {
                status.Write(documento.Documento.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            }
        }

        private string GetNomeAut(string chave)
        {
            return chave + Base.ExtAut;
        }

        private string GetNomeCan(string chave)
        {
            return chave + Base.ExtCan;
        }

        /// <summary>
        /// Serializes the request to key + "-can.xml" in the offline folder, replacing any earlier
        /// request for that key.
        /// </summary>
        public void ArmazenaDocCan(DocCancelamento docCancelamento)
        {
            var diretorio = ObterPathDestino(Base.Destino.OffLine);
            using (var fileStream = File.Open(Path.Combine(diretorio, GetNomeCan(docCancelamento.Chave)), FileMode.Create))
            {
                var xmlWriterSettings = new XmlWriterSettings { Indent = true, Encoding = System.Text.Encoding.UTF8 };

                using (var xmlWriter = XmlWriter.Create(fileStream, xmlWriterSettings))
                {
                    var xmlSerializer =
                        new XmlSerializer(typeof(DocCancelamento));
                    xmlSerializer.Serialize(xmlWriter, docCancelamento);
                }
            }
        }

        /// <summary>
        /// Turns serialized XML text back into a request; any failure returns null.
        /// </summary>
        public DocCancelamento GetDocCancelamento(string conteudo)
        {
            using (TextReader reader = new StringReader(conteudo))
            {
                try
                {
                    var serializer =
                        new XmlSerializer(typeof(DocCancelamento));
                    return (DocCancelamento)serializer.Deserialize(reader);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Explicit interface member, reachable only through IOffLineRepository. Returns the first
        /// full path that contains the key and ends with ext, or null.
        /// </summary>
        string IOffLineRepository.ExistsDoc(string chave, string ext)
        {
            return ListarDocumentos()
                            .FirstOrDefault(arq => arq.Contains(chave) && arq.EndsWith(ext));
        }

        public void RemoverDocumento(string arquivo)
        {
            File.Delete(arquivo);
        }

        /// <summary>
        /// A null path does nothing beyond ensuring the folder exists. The target name gets a
        /// prefix of year.month.day, 'T', hour 'h', minute 'm', second 's', milliseconds 'ms' and
        /// an underscore, so repeated moves of one key keep distinct names. File.Move throws if the
        /// target already exists.
        /// </summary>
        public void MoverDocumento(string arquivo, Base.Destino destino)
        {
            var diretorio = ObterPathDestino(destino);

            if (arquivo != null)
            {
                var novoArquivo = Path.Combine(diretorio, DateTime.Now.ToString("yyyy.MM.ddTHH'h'mm'm's's'fff'ms'_") + Path.GetFileName(arquivo));
                File.Move(arquivo, novoArquivo);
            }
        }

        /// <summary>
        /// Maps each Destino to its subfolder under the application directory and creates it when
        /// missing, so listing and writing never fail for lack of the folder.
        /// </summary>
        private string ObterPathDestino(Base.Destino destino)
        {
            string diretorio = "c:\temp";
            if (destino == Base.Destino.Erro)
                diretorio = Path.Combine(ObterPathAplicacao(), Base.DirNameError);
            else if (destino == Base.Destino.Enviado)
                diretorio = Path.Combine(ObterPathAplicacao(), Base.DirSaveXml);
            else if( destino == Base.Destino.OffLine)
                diretorio = Path.Combine(ObterPathAplicacao(), Base.DirNameXml);

            if (!Directory.Exists(diretorio))
            {
                Directory.CreateDirectory(diretorio);
            }
            return diretorio;
        }

        public string ObterPathAplicacao()
        {
            // Also serves as the root for schema lookup in the service.
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
