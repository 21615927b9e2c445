/*
 * The contract a host uses to drive an NFS-e plug-in, and the request envelopes it passes in. Each
 * Beltaro*Envio wraps one ABRASF request type from nfsetipos, qualified with the ABRASF namespace,
 * and some carry extra unqualified parts (Credenciais, ComplementoLote, ComplementoRps) beside it.
 * Results travel back through ref string parameters, not return values. Log appends one
 * timestamped line per call to a file, and Dados is a plain record of fields.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

using nfsetipos;

// The host program's contract with its plug-ins: the interface that it calls, the log, and the
// request envelopes that it hands in.
namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    // log do plugin: cada linha com data e hora no arquivo nfse.log da pasta de trabalho
    public static class Log
    {
        public static void WriteLine(string texto)
        {
            // The path is relative, so the log lands in whatever the current directory is at the
            // moment of the call; AppendAllText creates the file if it is missing. The / and : in
            // the format are the culture's date and time separators, so the text can differ
            // between machines.
            File.AppendAllText("nfse.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss ") + texto + Environment.NewLine);
        }
    }

    // dados gravados em lotes/ para as consultas
    public class Dados
    {
        public string NumeroRps;
        public string serie;
        public string tipo;
        public DateTime EmissaoRps;
        public string NumeroNota;
        public string valorNota;
        public string autenticacao;
        public DateTime EmissaoNota;
        public string xmlNfse;
        public string xmlConsultarLoteErros;
    }

    public class Credenciais
    {
        public string Senha;
    }

    public class DadosPrestador
    {
        /// <summary>
        /// Only Endereco is ABRASF-qualified; an Endereco written without that namespace is not
        /// matched and stays null.
        /// </summary>
        [XmlElement(Namespace = Abrasf.Ns)]
        public tcEndereco Endereco;
    }

    public class ComplementoLote
    {
        public DadosPrestador DadosPrestador;
    }

    public class ComplementoRps
    {
        public string InscricaoEstadualTomador;
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        /// <summary>
        /// Only this member is in the ABRASF namespace; Credenciais, ComplementoLote and
        /// ComplementoRps are read in no namespace.
        /// </summary>
        [XmlElement(Namespace = Abrasf.Ns)]
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public Credenciais Credenciais;
        public ComplementoLote ComplementoLote;
        /// <summary>
        /// XmlElement on the array means no wrapper: each entry is its own ComplementoRps element
        /// directly under the envelope.
        /// </summary>
        [XmlElement("ComplementoRps")]
        public ComplementoRps[] ComplementoRps;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        [XmlElement(Namespace = Abrasf.Ns)]
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        [XmlElement(Namespace = Abrasf.Ns)]
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        [XmlElement(Namespace = Abrasf.Ns)]
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        [XmlElement(Namespace = Abrasf.Ns)]
        public CancelarNfseEnvio CancelarNfseEnvio;
        public Credenciais Credenciais;
    }
}
