/*
 * Connects an ABRASF-style NFS-e request layout to the SigISS web service. Send and cancel
 * requests are converted to SigISS structures, sent through WebServiceSigISS, and the answers are
 * converted back to ABRASF response XML returned in the ref string. Sending also writes small
 * line-based text files under a "lotes" folder: one keyed by CNPJ plus lot number, one by CNPJ
 * plus RPS number, series and type, and, on success, one by CNPJ plus NFS-e number. The three
 * query methods make no service call; they read those files through CarregaDados, so a query works
 * only after BeltaroEnviarLoteRps has written the same key in the same working directory.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

using nfsetipos;
using nfse_sigiss_itapira;
using System.Net.Security;
using System.Web.Services.Protocols;
using System.Web.Services;
using System.Globalization;
using nfsecomum;

namespace plugins
{
    /// <summary>
    /// Every public Beltaro method takes the request envelope, the service URL and a certificate,
    /// and returns its answer as XML text through the ref resposta parameter. The instance keeps
    /// state only in respEnvio; all other data between calls lives in the files under "lotes".
    /// </summary>
    public class plugin_sigiss_itapira : IPluginSolucao
    {

        /// <summary>
        /// Versao hands VERSAONOVA to the caller. VERSAO is only concatenated into the log lines at
        /// the start of each operation.
        /// </summary>
        private const string VERSAONOVA = "3";
        private const string VERSAO = "v3 07/11/2023";
        private const string NAMESPACE = "";
        /// <summary>
        /// Holds the converted answer of the most recent BeltaroEnviarLoteRps on this instance.
        /// Each send overwrites it, and it is serialized into resposta right after being set.
        /// </summary>
        private EnviarLoteRpsResposta respEnvio = null;

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // The caller picks one of these two endpoints and passes it back as the url argument
            // of each operation.
            producao = "https://itapira.sigiss.com.br:443/itapira/ws/sigiss_ws.php";
            homologacao = "https://testeitapira.sigiss.com.br:443/testeitapira/ws/sigiss_ws.php";
        }

        // oculta a senha antes de gravar o xml no log
        private static string OcultaSenha(string xml, string senha)
        {
            // Replaces every occurrence of the password text anywhere in the XML, not just inside
            // the senha element. For example, with password "1234", a field holding "12345" is
            // logged as "****5". An empty password would make Replace throw, which is why empty
            // input is returned unchanged.
            if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(senha))
                return xml;
            return xml.Replace(senha, "****");
        }

        // EnviarLoteRps: Remessa de um ou mais lotes de RPS para a prefeitura e retorna o recibo com o numero do lote no campo Protocolo de EnviarLoteRpsResposta
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_itapira BeltaroEnviarLoteRps " + VERSAO);
            // Only ListaRps[0] is converted and sent, so a lot with several RPS produces one
            // GerarNota call for the first one.
            tcDescricaoRps nlink = ConverteEnviarLoteRpsEnvio(envio);
            // The 512000 passed to MemoryStream is only the initial capacity. st.Length is the
            // number of bytes actually written by Serialize, so the byte array gets exactly the
            // serialized XML.
            Stream st = new MemoryStream(512000);
            XmlSerializer s = new XmlSerializer(typeof(tcDescricaoRps));
            s.Serialize(st, nlink);
            st.Seek(0, SeekOrigin.Begin);
            byte[] sbb = new byte[st.Length];
            st.Read(sbb, 0, (int)st.Length);
            string nfsesigiss = System.Text.Encoding.UTF8.GetString(sbb);
            // nlink.senha is the password copied from Credenciais, so the logged text has it
            // masked while the object sent keeps it.
            Log.WriteLine("ENVIO convertido\r\n" + OcultaSenha(nfsesigiss, nlink.senha));
            // pequeno bug de serializar - desserializar dps converte o interno tbm
            st = new MemoryStream(512000);
            sbb = System.Text.Encoding.UTF8.GetBytes(nfsesigiss);
            st.Write(sbb, 0, sbb.Length);
            st.Seek(0, SeekOrigin.Begin);
            s = new XmlSerializer(typeof(nfse_sigiss_itapira.tcDescricaoRps));
            // The object sent to the service is the one parsed back from the logged XML text, not
            // the object returned by ConverteEnviarLoteRpsEnvio.
            nlink = (nfse_sigiss_itapira.tcDescricaoRps)s.Deserialize(st);
            nfse_sigiss_itapira.WebServiceSigISS sigissService = new nfse_sigiss_itapira.WebServiceSigISS();
            sigissService.Url = url;
            // This sets the protocol for the whole process through ServicePointManager, before the
            // HTTPS call below. No client certificate is attached on this path, while
            // BeltaroCancelarNfse attaches one.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            tcEstruturaDescricaoErros[] erros;
            // GerarNota returns the note result and fills erros through the out parameter. Both
            // are passed to ConverteEnviarLoteRpsResposta.
            tcRetornoNota retornoNota = sigissService.GerarNota(nlink, out erros);

            // converte o retorno para string
            st = new MemoryStream(512000);
            s = new XmlSerializer(typeof(nfse_sigiss_itapira.tcRetornoNota));
            s.Serialize(st, retornoNota);
            st.Seek(0, SeekOrigin.Begin);
            sbb = new byte[st.Length];
            st.Read(sbb, 0, (int)st.Length);
            string retorno = System.Text.Encoding.UTF8.GetString(sbb);
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            string consultarLote = "";
            // consultarLote receives a ready ConsultarLoteRpsResposta error XML only when
            // Resultado is 0. Otherwise it comes back as an empty string.
            respEnvio = ConverteEnviarLoteRpsResposta(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote, retornoNota, erros, out consultarLote);

            // salva o lote para fazer a consulta depois
            st = new MemoryStream(512000);
            s = new XmlSerializer(typeof(EnviarLoteRpsResposta));
            s.Serialize(st, respEnvio);
            st.Seek(0, SeekOrigin.Begin);
            sbb = new byte[st.Length];
            st.Read(sbb, 0, (int)st.Length);
            // The Protocolo item in this response carries the lot number. That is why a later
            // query by protocol builds the same "cnpj.lote" key used to save the file below.
            resposta = System.Text.Encoding.UTF8.GetString(sbb);

            // salva o retorno para poder ser consultado depois
            string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            // Any result other than 1 takes this branch. It stores the error XML, which is empty
            // unless Resultado was 0, so that the query methods can hand it back later.
            if (retornoNota.Resultado != 1)
            {
                // The folder must exist before GravaDados opens its StreamWriter, which fails on a
                // missing directory.
                if (!Directory.Exists("lotes"))
                    Directory.CreateDirectory("lotes");
                GravaDados(chave, envio, retornoNota, null, consultarLote);
                // Int64.Parse drops leading zeros from the RPS number. For example, RPS "000123",
                // series "A", type 1 give "cnpj.123.A.1", which matches the key
                // BeltaroConsultarNfseRps builds from "123" or "0123".
                chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "."+ envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;
                GravaDados(chave, envio, retornoNota, null, consultarLote);
            }
            else
            {
                Log.WriteLine("respPlugin.Resultado:" + retornoNota.Resultado);
                if (!Directory.Exists("lotes"))
                    Directory.CreateDirectory("lotes");
                // On success no error line is written, so the lot and RPS files end after the
                // empty NFS-e line.
                GravaDados(chave, envio, retornoNota, null, null);
                chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie  + "."+ envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;
                GravaDados(chave, envio, retornoNota, null, null);
                // salva a NFSE tbm
                chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + ".nfse" + retornoNota.Nota;
                tcInfNfse nInfNfse = new tcInfNfse();
                nInfNfse.DeclaracaoPrestacaoServico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0];
                nInfNfse.Numero = retornoNota.Nota.ToString();
                nInfNfse.CodigoVerificacao = retornoNota.autenticidade;
                // The NFS-e is assembled locally from the sent RPS plus the service's note number
                // and authenticity code. The emission time is the moment the reply arrived, not a
                // value from the service.
                nInfNfse.DataEmissao = DateTime.Now;
                nInfNfse.ValoresNfse = new tcValoresNfse();
                nInfNfse.ValoresNfse.Aliquota = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota;
                nInfNfse.ValoresNfse.AliquotaSpecified = true;
                // Example: ValorServicos 1000.00 with deductions 100.00 and an unconditional
                // discount 50.00, both flagged as specified, gives BaseCalculo 850.00. An amount
                // whose Specified flag is false is not subtracted.
                nInfNfse.ValoresNfse.BaseCalculo = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified)
                {
                    nInfNfse.ValoresNfse.BaseCalculo -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified)
                {
                    nInfNfse.ValoresNfse.BaseCalculo -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado;
                }
                nInfNfse.ValoresNfse.BaseCalculoSpecified = true;
                nInfNfse.ValoresNfse.ValorIss = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss;
                nInfNfse.ValoresNfse.ValorIssSpecified = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified;
                // Starts from the gross value and subtracts each withheld tax or discount whose
                // Specified flag is set. ISS is subtracted only when IssRetido is 1. Example:
                // 1000.00 with retained ISS 50.00 and PIS 6.50 gives 943.50.
                nInfNfse.ValoresNfse.ValorLiquidoNfse = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido == 1)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado;
                }
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified)
                {
                    nInfNfse.ValoresNfse.ValorLiquidoNfse -= envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado;
                }
                st = new MemoryStream(512000);
                // The serialized tcInfNfse carries the XML declaration and its root tag.
                // BeltaroConsultarNfse later swaps these for InfNfse by exact text match.
                s = new XmlSerializer(typeof(tcInfNfse));
                s.Serialize(st, nInfNfse);
                st.Seek(0, SeekOrigin.Begin);
                sbb = new byte[st.Length];
                st.Read(sbb, 0, (int)st.Length);
                string xmlNfse = System.Text.Encoding.UTF8.GetString(sbb);
                XmlDocument x = new XmlDocument();
                // Loading into XmlDocument and taking OuterXml drops the whitespace between
                // elements, so the NFS-e fits on one line of the lot file, which CarregaDados
                // reads with ReadLine. The declaration and root tag come out as one fixed text
                // that BeltaroConsultarNfse later finds and replaces.
                x.LoadXml(xmlNfse);
                // This third file is the only one whose NFS-e line is non-empty.
                // BeltaroConsultarNfse takes its full-XML branch from it.
                GravaDados(chave, envio, retornoNota, x.OuterXml, null);
            }
        }

        // monta o caminho do arquivo do lote, sempre dentro da pasta lotes
        private static string CaminhoLote(string chave)
        {
            // GetFullPath resolves against the current directory. For example, key "x.1" becomes
            // ".../lotes/x.1". A key like "../x" or a rooted path resolves outside the folder,
            // fails the prefix test and throws ArgumentException before any file is opened.
            string pasta = Path.GetFullPath("lotes") + Path.DirectorySeparatorChar;
            string caminho = Path.GetFullPath(Path.Combine(pasta, chave));
            if (!caminho.StartsWith(pasta, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("chave invalida: " + chave);
            return caminho;
        }

        // carrega dados para as consultas
        private Dados CarregaDados(string chave)
        {
            Dados d = new Dados();
            // A missing file makes StreamReader throw, so every query fails for a key never
            // written by BeltaroEnviarLoteRps. The reads below must follow the exact line order
            // written by GravaDados.
            StreamReader sr = new StreamReader(CaminhoLote(chave));
            d.NumeroRps = sr.ReadLine();
            d.serie = sr.ReadLine();
            d.tipo = sr.ReadLine();
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Uses the same fixed pattern and invariant culture as GravaDados, so the dates
            // round-trip regardless of the machine's culture. A malformed or missing line makes
            // ParseExact throw.
            d.EmissaoRps = DateTime.ParseExact(sr.ReadLine(), "dd/MM/yyyy HH:mm:ss", ci);
            d.NumeroNota = sr.ReadLine();
            d.valorNota = sr.ReadLine();
            d.autenticacao = sr.ReadLine();
            d.EmissaoNota = DateTime.ParseExact(sr.ReadLine(), "dd/MM/yyyy HH:mm:ss", ci);
            // The last two lines are optional. A field is null only when the file ends before that
            // line. The empty line GravaDados writes for a missing NFS-e is read back as an empty
            // string.
            if (!sr.EndOfStream)
                d.xmlNfse = sr.ReadLine();
            else
                d.xmlNfse = null;
            if (!sr.EndOfStream)
                d.xmlConsultarLoteErros = sr.ReadLine();
            else
                d.xmlConsultarLoteErros = null;
            sr.Close();
            return d;
        }

        // guarda dados para as consultas
        private void GravaDados(string chave, BeltaroEnviarLoteRpsEnvio envio, tcRetornoNota retornoNota, string xmlNfse, string consultaLoteRpsResposta)
        {
            // StreamWriter on a path overwrites any existing file. Resending the same lot or RPS
            // therefore replaces the earlier record instead of appending to it.
            StreamWriter sw = new StreamWriter(CaminhoLote(chave));
            sw.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            sw.WriteLine(retornoNota.Nota);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos.ToString());
            sw.WriteLine(retornoNota.autenticidade);
            sw.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            // An empty line is written even without an NFS-e, so the error XML, when present,
            // always lands on the line CarregaDados reads as xmlConsultarLoteErros.
            if (xmlNfse != null)
                sw.WriteLine(xmlNfse);
            else
                sw.WriteLine("");
            if (consultaLoteRpsResposta != null)
                sw.WriteLine(consultaLoteRpsResposta);
            sw.Close();
        }

        /// <summary>
        /// Sends the lot and then, when the send answer contains a Protocolo element, immediately
        /// answers with the stored lot query. The query reads the file just written, so no second
        /// service call is made.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_itapira BeltaroEnviarLoteRpsSincrono " + VERSAO);
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            // A plain text search on the serialized response, so it depends on the element being
            // written without a namespace prefix.
            if (resposta.Contains("<Protocolo>"))
            {
                BeltaroConsultarLoteRpsEnvio env = new BeltaroConsultarLoteRpsEnvio();
                env.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                env.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                env.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                env.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName;
                // The provider is taken from the first RPS, while the send saved the file under
                // LoteRps.CpfCnpj. The query finds the file only if both hold the same CPF/CNPJ.
                env.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                env.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
                // The protocol is set to the lot number, matching the Protocolo value
                // ConverteEnviarLoteRpsResposta put in the send answer.
                env.ConsultarLoteRpsEnvio.Protocolo = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                BeltaroConsultarLoteRps(env, url, certificado, ref resposta);
            }
        }

        /// <summary>
        /// Builds a SigISS note query from a stored lot record, so the lot file for
        /// "cnpj.protocolo" must already exist.
        /// </summary>
        public nfse_sigiss_itapira.tcDadosConsultaNota ConverteConsultaNotaEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_sigiss_itapira.tcDadosConsultaNota sigiss = new nfse_sigiss_itapira.tcDadosConsultaNota();
            string chave = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + orig.ConsultarLoteRpsEnvio.Protocolo;
            Dados dados = CarregaDados(chave);
            // int.Parse throws if the stored note number is not numeric or exceeds the Int32
            // range.
            sigiss.nota = int.Parse(dados.NumeroNota);
            // The series is fixed at "1" instead of the stored RPS series.
            sigiss.serie = "1";
            sigiss.valor = dados.valorNota;
            sigiss.autenticidade = dados.autenticacao;
            sigiss.prestador_cnpj = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            // Trim removes surrounding spaces before parsing the municipal registration. Any
            // non-digit content makes int.Parse throw.
            sigiss.prestador_ccm = int.Parse(orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal.Trim());
            return sigiss;
        }

        // ConsultarLoteRps: Consulta das NFS-e e do resultado do processamento de um lote de RPS, baseada no Protocolo de Envio.
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_itapira BeltaroConsultarLoteRps " + VERSAO);
            // Same "cnpj.lote" key the send wrote, because the protocol returned to the caller
            // equals the lot number.
            string chave = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
            Dados dados = CarregaDados(chave);
            // The stored note number is the text the send wrote from retornoNota.Nota. Any value
            // other than "0" builds the success answer; "0" returns the stored error XML instead.
            if (!dados.NumeroNota.Equals("0"))
            {
                // le os dados recebidos na criacao e monta um retorno simples de sucesso
                ConsultarLoteRpsResposta resp = new ConsultarLoteRpsResposta();
                resp.Situacao = 4; // processado
                ConsultarLoteRpsRespostaListaNfse nl = new ConsultarLoteRpsRespostaListaNfse();
                nl.CompNfse = new tcCompNfse[1];
                nl.CompNfse[0] = new tcCompNfse();
                nl.CompNfse[0].Nfse = new tcNfse();
                nl.CompNfse[0].Nfse.InfNfse = new tcInfNfse();
                nl.CompNfse[0].Nfse.InfNfse.Numero = dados.NumeroNota;
                nl.CompNfse[0].Nfse.InfNfse.CodigoVerificacao = dados.autenticacao;
                nl.CompNfse[0].Nfse.InfNfse.DataEmissao = dados.EmissaoNota;
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = dados.NumeroRps;
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = dados.serie;
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = sbyte.Parse(dados.tipo);
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = dados.EmissaoRps;
                // Both fields are fixed at 2 here instead of being read from the stored record,
                // which does not keep them.
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = 2;
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = 2;
                resp.Item = nl;
                System.IO.MemoryStream xmlRespPlugin = new System.IO.MemoryStream(512000);
                XmlSerializer s = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
                s.Serialize(xmlRespPlugin, resp);
                xmlRespPlugin.Seek(0, SeekOrigin.Begin);
                byte[] sbb = new byte[xmlRespPlugin.Length];
                xmlRespPlugin.Read(sbb, 0, (int)xmlRespPlugin.Length);
                resposta = System.Text.Encoding.UTF8.GetString(sbb);
            }
            else
            {
                // The stored text is returned as written by ConverteEnviarLoteRpsResposta. When it
                // is empty or the line was never written, the caller receives an empty string or
                // null.
                resposta = dados.xmlConsultarLoteErros;
            }
        }

        // ConsultarNfseRps: Consulta da NFS-e e do resultado do processamento de um lote de RPS, baseada no Numero do RPS.
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_itapira BeltaroConsultarNfseRps " + VERSAO);
            // Int64.Parse normalizes the requested RPS number the same way the send did, so "0123"
            // and "123" reach the same file.
            string chave = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + Int64.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero) + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "."+ envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            Dados dados = CarregaDados(chave);
            // le os dados recebidos na criacao e monta um retorno simples de sucesso
            if (!dados.NumeroNota.Equals("0")) 
            {
                ConsultarNfseRpsResposta resp = new ConsultarNfseRpsResposta();
                tcCompNfse nl = new tcCompNfse();
                nl.Nfse = new tcNfse();
                nl.Nfse.InfNfse = new tcInfNfse();
                nl.Nfse.InfNfse.Numero = dados.NumeroNota;
                nl.Nfse.InfNfse.CodigoVerificacao = dados.autenticacao;
                nl.Nfse.InfNfse.DataEmissao = dados.EmissaoNota;
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = dados.NumeroRps;
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = dados.serie;
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = sbyte.Parse(dados.tipo);
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = dados.EmissaoRps;
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = 2;
                nl.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = 2;
                resp.Item = nl;

                System.IO.MemoryStream xmlRespPlugin = new System.IO.MemoryStream(512000);
                XmlSerializer s = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
                s.Serialize(xmlRespPlugin, resp);
                xmlRespPlugin.Seek(0, SeekOrigin.Begin);
                byte[] sbb = new byte[xmlRespPlugin.Length];
                xmlRespPlugin.Read(sbb, 0, (int)xmlRespPlugin.Length);
                resposta = System.Text.Encoding.UTF8.GetString(sbb);
            }
            else
            {
                // Reuses the stored lot error XML by renaming its root element and removing the
                // Situacao element, which belongs to the lot answer layout.
                resposta=dados.xmlConsultarLoteErros.Replace("ConsultarLoteRpsResposta","ConsultarNfseRpsResposta").Replace("<Situacao>3</Situacao>","");
            }
        }

        // ConsultarNfse: Consulta da NFS-e pelo numero inicial da faixa informada.
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_itapira BeltaroConsultarNfse " + VERSAO);
            
            string numIni = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            // Numbers longer than 11 characters lose their first four characters. For example,
            // "202500000042" becomes "00000042", and Int64.Parse then gives the key suffix
            // "nfse42".
            if (numIni.Length > 11)
                numIni = numIni.Substring(4);
            string chave = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + ".nfse" + Int64.Parse(numIni);
            Dados dados = CarregaDados(chave);
            // Only the file written under the ".nfse" key has a non-empty NFS-e line. A null value
            // appears only when that line is missing entirely.
            if (dados.xmlNfse != null)
            {
                // Wraps the stored tcInfNfse text by swapping its declaration and root tag for
                // InfNfse and stripping the inner default namespace, so the elements take the
                // ABRASF namespace of the wrapper. This is plain text replacement of the root tag
                // in either order of its xsi and xsd declarations (Mono writes xsd first).
                resposta = "<?xml version=\"1.0\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse>" +
                        dados.xmlNfse.Replace("<?xml version=\"1.0\"?><tcInfNfse xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<InfNfse>").Replace("<?xml version=\"1.0\"?><tcInfNfse xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<InfNfse>").Replace("</tcInfNfse>", "</InfNfse>").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "")
                + "</Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
            }
            else
            {
                // Fallback answer built from the stored header fields only, without the values
                // block the full XML carries.
                ConsultarNfseFaixaResposta resp = new ConsultarNfseFaixaResposta();
                ConsultarNfseFaixaRespostaListaNfse nl = new ConsultarNfseFaixaRespostaListaNfse();
                nl.CompNfse = new tcCompNfse[1];
                nl.CompNfse[0] = new tcCompNfse();
                nl.CompNfse[0].Nfse = new tcNfse();
                nl.CompNfse[0].Nfse.InfNfse = new tcInfNfse();
                nl.CompNfse[0].Nfse.InfNfse.Numero = dados.NumeroNota;
                nl.CompNfse[0].Nfse.InfNfse.CodigoVerificacao = dados.autenticacao;
                nl.CompNfse[0].Nfse.InfNfse.DataEmissao = dados.EmissaoNota;
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = dados.NumeroRps;
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = dados.serie;
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = sbyte.Parse(dados.tipo);
                nl.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = dados.EmissaoRps;
                resp.Item = nl;
                System.IO.MemoryStream xmlRespPlugin = new System.IO.MemoryStream(512000);
                XmlSerializer s = new XmlSerializer(typeof(ConsultarNfseFaixaResposta));
                s.Serialize(xmlRespPlugin, resp);
                xmlRespPlugin.Seek(0, SeekOrigin.Begin);
                byte[] sbb = new byte[xmlRespPlugin.Length];
                xmlRespPlugin.Read(sbb, 0, (int)xmlRespPlugin.Length);
                resposta = System.Text.Encoding.UTF8.GetString(sbb);
            }
        }

        // CancelarNfse: Requisição de cancelamento de uma NFS-e
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_itapira BeltaroCancelarNfse " + VERSAO);
            // Cancellation follows the same path as sending: convert, log with the password
            // masked, round-trip through XML, call the service, then convert the reply. Nothing is
            // written to the "lotes" folder.
            tcDadosCancelaNota nlink = ConverteCancelarNfseEnvio(envio);
            Stream st = new MemoryStream(512000);
            XmlSerializer s = new XmlSerializer(typeof(tcDadosCancelaNota));
            s.Serialize(st, nlink);
            st.Seek(0, SeekOrigin.Begin);
            byte[] sbb = new byte[st.Length];
            st.Read(sbb, 0, (int)st.Length);
            string nfsesigiss = System.Text.Encoding.UTF8.GetString(sbb);
            Log.WriteLine("ENVIO convertido\r\n" + OcultaSenha(nfsesigiss, nlink.senha));
            // pequeno bug de serializar - desserializar dps converte o interno tbm
            st = new MemoryStream(512000);
            sbb = System.Text.Encoding.UTF8.GetBytes(nfsesigiss);
            st.Write(sbb, 0, sbb.Length);
            st.Seek(0, SeekOrigin.Begin);
            s = new XmlSerializer(typeof(nfse_sigiss_itapira.tcDadosCancelaNota));
            nlink = (nfse_sigiss_itapira.tcDadosCancelaNota)s.Deserialize(st);
            nfse_sigiss_itapira.WebServiceSigISS sigissService = new nfse_sigiss_itapira.WebServiceSigISS();
            sigissService.Url = url;
            // The client certificate is attached only for HTTPS URLs. Plain HTTP calls go out
            // without it.
            if (url.StartsWith("https"))
            {
                sigissService.ClientCertificates.Add(certificado);
            }
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            tcEstruturaDescricaoErros[] erros;
            // CancelarNota reports failure through its Resultado and the out error array rather
            // than by throwing.
            tcRetornoNota retornoNota = sigissService.CancelarNota(nlink, out erros);
            // converte o retorno para string
            st = new MemoryStream(512000);
            s = new XmlSerializer(typeof(tcRetornoNota));
            s.Serialize(st, retornoNota);
            st.Seek(0, SeekOrigin.Begin);
            sbb = new byte[st.Length];
            st.Read(sbb, 0, (int)st.Length);
            string retorno = System.Text.Encoding.UTF8.GetString(sbb);
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            // Result 1 becomes a cancellation confirmation. Every other value becomes a list of
            // error messages built from erros.
            CancelarNfseResposta canResp = ConverteCancelarNfseResposta(envio, retornoNota, erros);
            st = new MemoryStream(512000);
            XmlSerializer sx = new XmlSerializer(typeof(CancelarNfseResposta));
            sx.Serialize(st, canResp);
            st.Seek(0, SeekOrigin.Begin);
            sbb = new byte[st.Length];
            st.Read(sbb, 0, (int)st.Length);
            resposta = System.Text.Encoding.UTF8.GetString(sbb);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

//////////////////////////////////////////////////////////////////////////////////
//  convertes entre o layout NLINX e layout SIGISS
///////////////////////////////////////////////////////////////////////////////////

        private nfse_sigiss_itapira.tcDescricaoRps ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            // Maps the first RPS of the lot to the flat SigISS record. The provider's municipality
            // code from ComplementoLote is the reference for deciding out-of-town service and
            // taker.
            nfse_sigiss_itapira.tcDescricaoRps rps = new nfse_sigiss_itapira.tcDescricaoRps();
            tcInfDeclaracaoPrestacaoServico inf = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            tcInfRps infRps = inf.Rps;
            tcDadosServico serv = inf.Servico;
            rps.ccm = inf.Prestador.InscricaoMunicipal;
            rps.cnpj = inf.Prestador.CpfCnpj.Item;
            rps.senha = orig.Credenciais.Senha;
            // The Simples Nacional rate is sent only when the provider is flagged with 1.
            if (inf.OptanteSimplesNacional == 1)
            {
                rps.aliquota_simples = serv.Valores.Aliquota.ToString();
            }
            // Dots are stripped before parsing. For example, item "14.01" becomes the integer
            // 1401.
            rps.servico = Int32.Parse(serv.ItemListaServico.Replace(".", ""));
            // Retained ISS gives "tt" and a retention amount. A zero ISS value then overrides
            // either choice with "nt", even when the ISS was marked as retained.
            if (serv.IssRetido == 1)
            {
                rps.situacao = "tt";
                // decimal.ToString follows the current culture. Replacing "." with "," makes the
                // amount use a comma separator, e.g. 50.00 becomes "50,00".
                rps.retencao_iss = serv.Valores.ValorIss.ToString().Replace(".", ",");
            }
            else
                rps.situacao = "tp";
            if (serv.Valores.ValorIss == 0)
                rps.situacao = "nt";
            // A service municipality different from the provider's sets the out-of-town flag and
            // sends that municipality code.
            if (serv.CodigoMunicipio != orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
            {
                rps.outro_municipio = 1;
                rps.cod_outro_municipio = serv.CodigoMunicipio;
            }
            //    Obs. Observar que o valor deduzido e o desconto incondicional não podem estar englobados na base do calculo,sendo assim um erro na composição desse valor irá acarretar em uma retenção indevida. Valor da Retenção dos Impostos Federais – São PIS, Cofins, CSLL e INSS. Esses impostos devem ser inseridos caso seja de interesse do Prestador visualizar a retenção desses impostos para fins de envio do recibo provisório.Se o prestador estiver sobre o regime de Lucro Real, o PIS deve ser calculado como 1,65%; CONFINS como 7,6%; CSLL como 1%; e INSS como 11%.
            decimal baseCalculo;
            if (serv.Valores != null)
            {
                // All four amounts are subtracted without checking their Specified flags, so any
                // amount left at its default of 0 has no effect. Example: 1000.00 - 100.00 - 50.00
                // - 0 = 850.00, sent as "850,00".
                baseCalculo = serv.Valores.ValorServicos - serv.Valores.ValorDeducoes - serv.Valores.DescontoIncondicionado - serv.Valores.DescontoCondicionado;
                // irrf: Valo Retenção do Impostos

                rps.valor = baseCalculo.ToString().Replace(".", ",");
                rps.@base = baseCalculo.ToString().Replace(".", ",");
                rps.irrf = serv.Valores.ValorIr.ToString().Replace(".", ",");
                rps.pis = serv.Valores.ValorPis.ToString().Replace(".", ",");
                rps.cofins = serv.Valores.ValorCofins.ToString().Replace(".", ",");
                rps.csll = serv.Valores.ValorCsll.ToString().Replace(".", ",");
                rps.inss = serv.Valores.ValorInss.ToString().Replace(".", ",");
            }
            rps.descricaoNF = serv.Discriminacao;
            if (inf.Tomador != null)
            {
                if (inf.Tomador.IdentificacaoTomador != null)
                {
                    // CNPJ takers get 4 when their address municipality differs from the
                    // provider's, and 3 when it matches or no address is given. CPF takers get 2.
                    if (inf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj)
                    {
                        if (inf.Tomador.Endereco != null && inf.Tomador.Endereco.CodigoMunicipio != orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                            rps.tomador_tipo = 4; // de fora de cidade e cnpj
                        else
                            rps.tomador_tipo = 3; // de dentro de cidade e cnpj
                        rps.tomador_im = inf.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                        // A municipal registration of "0" is sent as an empty string.
                        if (rps.tomador_im == "0")
                            rps.tomador_im = "";
                    }
                    else
                        rps.tomador_tipo = 2; // de cpf
                    rps.tomador_cnpj = inf.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    // The state registration comes only from the first ComplementoRps entry, when
                    // any exists.
                    if (orig.ComplementoRps != null && orig.ComplementoRps.Length > 0)
                    {
                        rps.tomador_ie = orig.ComplementoRps[0].InscricaoEstadualTomador;
                    }
                }
                rps.tomador_razao = inf.Tomador.RazaoSocial;
                if (inf.Tomador.Endereco != null)
                {
                    rps.tomador_endereco = inf.Tomador.Endereco.Endereco;
                    rps.tomador_numero = inf.Tomador.Endereco.Numero;
                    rps.tomador_complemento = inf.Tomador.Endereco.Complemento;
                    rps.tomador_bairro = inf.Tomador.Endereco.Bairro;
                    rps.tomador_CEP = inf.Tomador.Endereco.Cep;
                    rps.tomador_cod_cidade = inf.Tomador.Endereco.CodigoMunicipio.ToString();
                    // For UF "EX" the city code and document are cleared, and the type becomes 5
                    // for CNPJ or 2 otherwise. This overrides the type chosen above.
                    if (inf.Tomador.Endereco.Uf.Equals("EX"))
                    {
                        rps.tomador_cod_cidade = "";
                        rps.tomador_cnpj = "";
                        rps.tomador_tipo = inf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 5 : 2; // de fora de cidade (5) e cnpj (3) 
                    }
                }
                if (inf.Tomador.Contato != null)
                {
                    rps.tomador_email = inf.Tomador.Contato.Email;
                    rps.tomador_fone = inf.Tomador.Contato.Telefone;
                }
            }
            // Int32.Parse throws on RPS numbers above the Int32 range, even though other paths
            // parse the same number as Int64.
            rps.rps_num = Int32.Parse(infRps.IdentificacaoRps.Numero);
            rps.rps_serie = infRps.IdentificacaoRps.Serie;
            rps.rps_dia = infRps.DataEmissao.Day;
            rps.rps_mes = infRps.DataEmissao.Month;
            rps.rps_ano = infRps.DataEmissao.Year;
            // a data do servico eh a do processamento - tem tag espeficica na nfse
            rps.dia_emissao = rps.rps_dia;
            // The emission day, month and year repeat the RPS date just split above.
            rps.mes_emissao = rps.rps_mes;
            rps.ano_emissao = rps.rps_ano;
            return rps;
        }

        private EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(string NumeroLote, tcRetornoNota orig, tcEstruturaDescricaoErros[] erros, out string consultarLote)
        {
            EnviarLoteRpsResposta resp = new EnviarLoteRpsResposta();
            consultarLote = "";
            // The three items are written in this order: lot number, receipt time and protocol.
            // The protocol repeats the lot number because the SigISS reply has no separate
            // protocol.
            resp.Items = new object[3];
            resp.ItemsElementName = new ItemsChoiceType3[3];
            resp.ItemsElementName[0] = ItemsChoiceType3.NumeroLote;
            resp.Items[0] = NumeroLote;
            resp.ItemsElementName[1] = ItemsChoiceType3.DataRecebimento;
            resp.Items[1] = DateTime.Now;
            resp.ItemsElementName[2] = ItemsChoiceType3.Protocolo;
            resp.Items[2] = NumeroLote;
            // ChaveNfse e ChaveRps nao tem como nao existe na resposta
            if (orig.Resultado == 0) // 0 = ERRO
            {
                // The error answer is assembled as text in the ABRASF namespace with Situacao 3.
                // It is stored in the lot file and returned later by the query methods.
                consultarLote = "<?xml version=\"1.0\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>";
                foreach(tcEstruturaDescricaoErros erro in erros)
                {
                        // The correction text uses DescricaoProcesso when it is non-empty and
                        // falls back to DescricaoErro otherwise.
                        string erroCorrecao =  erro.DescricaoProcesso != null && !erro.DescricaoProcesso.Equals("") ? erro.DescricaoProcesso : erro.DescricaoErro;
                        // SecurityElement.Escape turns characters such as "<" and "&" into
                        // entities, so the service messages cannot break the hand-built XML. Codes
                        // are "E" plus the error id, e.g. "E12".
                        consultarLote = consultarLote + "<MensagemRetorno><Codigo>E" + erro.id + "</Codigo><Mensagem>"+ System.Security.SecurityElement.Escape(erro.DescricaoErro)+"</Mensagem><Correcao>"+System.Security.SecurityElement.Escape(erroCorrecao) + "</Correcao></MensagemRetorno>";
                }
                consultarLote = consultarLote + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
            return resp;
        }

        public tcDadosCancelaNota ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            nfse_sigiss_itapira.tcDadosCancelaNota sigiss = new nfse_sigiss_itapira.tcDadosCancelaNota();
            // Int32.Parse throws for a municipal registration that is not a plain integer.
            sigiss.ccm = Int32.Parse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal);
            sigiss.cnpj = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            sigiss.senha = orig.Credenciais.Senha;
            string numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            // Same trimming rule as BeltaroConsultarNfse: numbers longer than 11 characters lose
            // their first four characters before parsing.
            if (numero.Length > 11)
                numero = numero.Substring(4);
            sigiss.nota = Int32.Parse(numero);
            // The cancellation code is sent as its decimal text, e.g. 1 becomes "1".
            sigiss.motivo = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();
            return sigiss;
        }

        public CancelarNfseResposta ConverteCancelarNfseResposta(BeltaroCancelarNfseEnvio envio, tcRetornoNota orig, tcEstruturaDescricaoErros[] erros)
        {
            CancelarNfseResposta resp = new CancelarNfseResposta();
            if (orig.Resultado == 1)
            {
                RetCancelamento retorno = new RetCancelamento();
                retorno.NfseCancelamento = new tcCancelamentoNfse[1];
                retorno.NfseCancelamento[0] = new tcCancelamentoNfse();
                // The confirmation echoes the identification from the request, with the current
                // time as DataHora.
                retorno.NfseCancelamento[0].versao = "2.00";
                tcConfirmacaoCancelamento confir = new tcConfirmacaoCancelamento();
                confir.Pedido = new tcPedidoCancelamento();
                confir.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                tcInfPedidoCancelamento inf = confir.Pedido.InfPedidoCancelamento;
                inf.Id = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
                inf.CodigoCancelamento = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                inf.CodigoCancelamentoSpecified = true;
                inf.IdentificacaoNfse = new tcIdentificacaoNfse();
                if (envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj != null)
                {
                    inf.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                    // The element name is always set to Cnpj, whatever choice the request used.
                    inf.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    inf.IdentificacaoNfse.CpfCnpj.Item = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                }
                inf.IdentificacaoNfse.InscricaoMunicipal = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                inf.IdentificacaoNfse.CodigoMunicipio = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                inf.IdentificacaoNfse.Numero = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                confir.DataHora = DateTime.Now;
                retorno.NfseCancelamento[0].Confirmacao = confir;
                resp.Item = retorno;
            }
            else
            {
                ListaMensagemRetorno lis = new ListaMensagemRetorno();
                // The array is sized to the number of service errors, with one message per error
                // in the order received.
                lis.MensagemRetorno = new tcMensagemRetorno[erros.Length];
                int i = 0;
                foreach (tcEstruturaDescricaoErros erro in erros)
                {
                    lis.MensagemRetorno[i] = new tcMensagemRetorno();
                    // Same "E" plus id code format as the stored lot errors. Only DescricaoErro is
                    // copied here, with no correction text.
                    lis.MensagemRetorno[i].Codigo = "E" + erro.id;
                    lis.MensagemRetorno[i].Mensagem = erro.DescricaoErro;
                    i++;
                }
                resp.Item = lis;
            }
            return resp;
        }
    }
}
