// The host's part, as a short example: creates the plug-in as an IPluginSolucao and runs one job.
// Use: example.exe versao|urls
//      example.exe enviar|sincrono|consultarlote|consultarrps|consultarnfse|cancelar REQUEST.xml URL
using System;
using System.IO;
using System.Xml.Serialization;

using nfsecomum;
using plugins;

namespace example
{
    public static class Program
    {
        /// <summary>
        /// Deserializes the whole file with an XmlSerializer for T; the Beltaro envelope classes
        /// have no XmlRoot, so the file's root element must be the bare class name in no namespace,
        /// or Deserialize throws InvalidOperationException.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader sr = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
        }

        public static void Main(string[] args)
        {
            // Held only as IPluginSolucao, so each job makes the same calls a host would make.
            IPluginSolucao plugin = new plugin_sigiss_itapira();
            string resposta = "";
            // args[0] is read without a length check, so running with no arguments throws
            // IndexOutOfRangeException; the file jobs also read args[1] and args[2].
            switch (args[0])
            {
                case "versao":
                    plugin.Versao(ref resposta);
                    break;
                case "urls":
                    string homologacao = "";
                    // The two URLs come back in separate ref strings and are joined with a
                    // newline, production first, so one WriteLine prints both.
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    resposta = resposta + Environment.NewLine + homologacao;
                    break;
                case "enviar":
                    // Every file job passes null as the certificate.
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, ref resposta);
                    break;
                case "sincrono":
                    // One attempt and a zero interval, the same values the tests use.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, 1, 0, ref resposta);
                    break;
                case "consultarlote":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], null, ref resposta);
                    break;
                case "consultarrps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], null, ref resposta);
                    break;
                case "consultarnfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), args[2], null, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2], null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("unknown job: " + args[0]);
                    // Exit ends the process here, so the final WriteLine never runs for an unknown
                    // job.
                    Environment.Exit(2);
                    break;
            }
            Console.WriteLine(resposta);
        }
    }
}
