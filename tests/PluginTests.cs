/*
 * xUnit tests that drive plug-in code only through IPluginSolucao, loading requests from XML
 * samples in the amostras folder beside the test binaries and checking both the XML answer and
 * what the SigISS service recorded in its static Notas dictionary. That dictionary lives for the
 * whole run, so note numbers keep rising across tests and each test uses the number it got back
 * instead of assuming one. The plug-in's output, the lotes/ files and nfse.log, is reached through
 * relative paths, which is why each test owns its working folder. Most tests first send a lote and
 * read the issued note number through Envia.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;

using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

namespace tests
{
    // Each test runs the plug-in in a temporary working folder against the SigISS stand-in, which
    // is started once, in this process, on a free loopback port.
    public class PluginTests : IDisposable
    {
        private static readonly XNamespace ns = Abrasf.Ns;
        /// <summary>
        /// Static readonly, so IniciaServico runs once, before the first test instance is built,
        /// and every test shares the one service.
        /// </summary>
        private static readonly string url = IniciaServico();
        private readonly IPluginSolucao plugin = new plugin_sigiss_itapira();
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a new Guid-named folder.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "sigiss-" + Guid.NewGuid());

        public PluginTests()
        {
            Directory.CreateDirectory(pasta);
            Environment.CurrentDirectory = pasta;
        }

        public void Dispose()
        {
            // Leaves the folder before deleting it, since on Windows a folder that is the current
            // directory cannot be deleted.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(pasta, true);
        }

        private static string IniciaServico()
        {
            // Port 0 lets the system choose a free port; the listener is stopped so HttpListener
            // can take that port next.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // A background thread, because Main loops forever; as background it does not keep the
            // test process alive.
            new Thread(() => sigiss.Program.Main(new[] { porta.ToString() })) { IsBackground = true }.Start();
            // Retries a TCP connect every 100 ms until the listener answers; the filter catches
            // only while i < 50, so the 51st failure, after about 5 s of sleeps, escapes and the
            // static initializer fails, and with it every test in the class.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", porta).Close();
                    return "http://127.0.0.1:" + porta + "/";
                }
                catch (SocketException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static T Amostra<T>(string arquivo)
        {
            // Resolved from BaseDirectory, not the current directory, which by now is the
            // temporary folder.
            using (StreamReader sr = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "amostras", arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
        }

        private static tcInfDeclaracaoPrestacaoServico Rps(BeltaroEnviarLoteRpsEnvio envio)
        {
            return envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        }

        // envia o lote e devolve o numero da nota gravado no arquivo do lote
        private int Envia(BeltaroEnviarLoteRpsEnvio envio, out string resposta)
        {
            resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
            // The lote file is named after the fixed prefix and the NumeroLote text as given, and
            // its fifth line (index 4) holds the note number; a refused lote gives 0 there, as
            // LoteRecusadoDevolveOsErrosNasConsultas checks.
            return int.Parse(File.ReadAllLines("lotes/11222333000181." + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote)[4]);
        }

        private int Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta;
            return Envia(envio, out resposta);
        }

        private string Cancela(int nota, string senha)
        {
            BeltaroCancelarNfseEnvio cancela = Amostra<BeltaroCancelarNfseEnvio>("cancelar.xml");
            // Only the note number and the password change; the rest comes from cancelar.xml.
            cancela.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = nota.ToString();
            cancela.Credenciais.Senha = senha;
            string resposta = null;
            plugin.BeltaroCancelarNfse(cancela, url, null, ref resposta);
            return resposta;
        }

        [Fact]
        public void VersaoERetornaURLs()
        {
            string versao = null, producao = null, homologacao = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("3", versao);
            Assert.Equal("https://itapira.sigiss.com.br:443/itapira/ws/sigiss_ws.php", producao);
            Assert.Equal("https://testeitapira.sigiss.com.br:443/testeitapira/ws/sigiss_ws.php", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsGravaLoteRpsENota()
        {
            string resposta;
            int nota = Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), out resposta);
            Assert.Equal("1", XDocument.Parse(resposta).Root.Element(ns + "Protocolo").Value);
            Assert.Equal("15", File.ReadAllLines("lotes/11222333000181.15.A.1")[0]);
            // Stripping every default declaration of the ABRASF namespace lets the plain Numero
            // text match even where that element carries one.
            Assert.Contains("<Numero>" + nota + "</Numero>", File.ReadAllText("lotes/11222333000181.nfse" + nota).Replace(" xmlns=\"" + Abrasf.Ns + "\"", ""));
            Assert.Equal("15", sigiss.Program.Notas[nota].Pedido["rps_num"]);
        }

        [Fact]
        public void EnviarLoteRpsSincronoRespondeComOLote()
        {
            // lote com zeros a esquerda: o protocolo devolvido os mantem
            BeltaroEnviarLoteRpsEnvio envio = Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote = "0001";
            string resposta = null;
            // One attempt and a zero interval; the answer is a ConsultarLoteRpsResposta, not an
            // EnviarLoteRpsResposta.
            plugin.BeltaroEnviarLoteRpsSincrono(envio, url, null, 1, 0, ref resposta);
            XElement raiz = XDocument.Parse(resposta).Root;
            Assert.Equal(ns + "ConsultarLoteRpsResposta", raiz.Name);
            Assert.Equal("4", raiz.Element(ns + "Situacao").Value);
            // Single also asserts there is exactly one InfNfse, and the lote file is named with
            // 0001 as sent.
            Assert.Equal(File.ReadAllLines("lotes/11222333000181.0001")[4], raiz.Descendants(ns + "InfNfse").Single().Element(ns + "Numero").Value);
        }

        [Fact]
        public void ConsultarLoteRpsDevolveANota()
        {
            int nota = Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string resposta = null;
            plugin.BeltaroConsultarLoteRps(Amostra<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"), url, null, ref resposta);
            XElement inf = XDocument.Parse(resposta).Descendants(ns + "InfNfse").Single();
            Assert.Equal(nota.ToString(), inf.Element(ns + "Numero").Value);
            Assert.Equal(sigiss.Program.Notas[nota].Autenticidade, inf.Element(ns + "CodigoVerificacao").Value);
            Assert.Equal("15", inf.Descendants(ns + "IdentificacaoRps").Single().Element(ns + "Numero").Value);
        }

        [Fact]
        public void ConsultarNfseRpsDevolveANota()
        {
            int nota = Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string resposta = null;
            plugin.BeltaroConsultarNfseRps(Amostra<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, null, ref resposta);
            XElement raiz = XDocument.Parse(resposta).Root;
            Assert.Equal(ns + "ConsultarNfseRpsResposta", raiz.Name);
            Assert.Equal(nota.ToString(), raiz.Element(ns + "CompNfse").Descendants(ns + "InfNfse").Single().Element(ns + "Numero").Value);
        }

        // deducoes, os dois descontos e retencoes com INSS, sem ValorIss
        [Fact]
        public void ConsultarNfseDevolveANotaComBaseEValorLiquido()
        {
            BeltaroEnviarLoteRpsEnvio envio = Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            tcValoresDeclaracaoServico valores = Rps(envio).Servico.Valores;
            // ValorIss is both zeroed and flagged unspecified, so no ValorIss element is sent at
            // all.
            valores.ValorIss = 0;
            valores.ValorIssSpecified = false;
            valores.ValorDeducoes = 100;
            valores.ValorDeducoesSpecified = true;
            valores.DescontoIncondicionado = 50;
            valores.DescontoIncondicionadoSpecified = true;
            valores.DescontoCondicionado = 20;
            valores.DescontoCondicionadoSpecified = true;
            valores.ValorInss = 110;
            valores.ValorInssSpecified = true;
            int nota = Envia(envio);
            BeltaroConsultarNfseEnvio consulta = Amostra<BeltaroConsultarNfseEnvio>("consultarnfse.xml");
            consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = nota.ToString();
            string resposta = null;
            plugin.BeltaroConsultarNfse(consulta, url, null, ref resposta);
            XElement inf = XDocument.Parse(resposta).Descendants(ns + "InfNfse").Single();
            Assert.Equal(nota.ToString(), inf.Element(ns + "Numero").Value);
            // 850 matches 1000 less ValorDeducoes 100 and DescontoIncondicionado 50, with
            // DescontoCondicionado 20 not lowering the base. decimal.Parse uses the current
            // culture, so these checks assume a point as decimal separator.
            Assert.Equal(850m, decimal.Parse(inf.Element(ns + "ValoresNfse").Element(ns + "BaseCalculo").Value));
            // 1000 - PIS 6.50 - COFINS 30 - INSS 110 - IR 15 - CSLL 10 - descontos 50 e 20
            Assert.Equal(758.50m, decimal.Parse(inf.Element(ns + "ValoresNfse").Element(ns + "ValorLiquidoNfse").Value));
        }

        [Fact]
        public void CancelarNfseCancelaANota()
        {
            int nota = Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string resposta = Cancela(nota, "segredo123");
            Assert.Equal(nota.ToString(), XDocument.Parse(resposta).Descendants(ns + "RetCancelamento").Descendants(ns + "Numero").Single().Value);
            Assert.True(sigiss.Program.Notas[nota].Cancelada);
        }

        [Fact]
        public void ConverteConsultaNotaEnvioLeOLoteGravado()
        {
            int nota = Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            // A new plug-in instance given only the consultarlote sample, so nota, autenticidade,
            // valor and ccm come from the lote file written by the send; valor is 1000.00 with a
            // point, while GerarNota received 1000,00.
            nfse_sigiss_itapira.tcDadosConsultaNota consulta = new plugin_sigiss_itapira().ConverteConsultaNotaEnvio(Amostra<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"));
            Assert.Equal(nota, consulta.nota);
            Assert.Equal(sigiss.Program.Notas[nota].Autenticidade, consulta.autenticidade);
            Assert.Equal("1000.00", consulta.valor);
            Assert.Equal(12345, consulta.prestador_ccm);
        }

        [Fact]
        public void LoteRecusadoDevolveOsErrosNasConsultas()
        {
            BeltaroEnviarLoteRpsEnvio envio = Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            // An empty Discriminacao leaves descricaoNF empty, which the service refuses, so no
            // note is issued.
            Rps(envio).Servico.Discriminacao = "";
            Assert.Equal(0, Envia(envio));
            string lote = null, rps = null;
            plugin.BeltaroConsultarLoteRps(Amostra<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"), url, null, ref lote);
            XElement raiz = XDocument.Parse(lote).Root;
            Assert.Equal(ns + "ConsultarLoteRpsResposta", raiz.Name);
            Assert.Equal("3", raiz.Element(ns + "Situacao").Value);
            // The DescricaoProcesso text of the service's error comes back as Correcao.
            Assert.Equal("Informe o campo descricaoNF", raiz.Descendants(ns + "Correcao").Single().Value);
            plugin.BeltaroConsultarNfseRps(Amostra<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, null, ref rps);
            raiz = XDocument.Parse(rps).Root;
            Assert.Equal(ns + "ConsultarNfseRpsResposta", raiz.Name);
            // The RPS query carries no Situacao and reports the refusal only as a message whose
            // Codigo starts with E.
            Assert.Null(raiz.Element(ns + "Situacao"));
            Assert.StartsWith("E", raiz.Descendants(ns + "Codigo").Single().Value);
        }

        [Fact]
        public void CancelamentoRecusadoDevolveOsErros()
        {
            int nota = Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string resposta = Cancela(nota, "outra");
            // Service error id 21 comes back as Codigo E21, and the note stays active.
            Assert.Equal("E21", XDocument.Parse(resposta).Descendants(ns + "ListaMensagemRetorno").Descendants(ns + "Codigo").Single().Value);
            Assert.False(sigiss.Program.Notas[nota].Cancelada);
        }

        [Fact]
        public void ChaveForaDeLotesERecusada()
        {
            BeltaroConsultarLoteRpsEnvio consulta = Amostra<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            // The ../ segments would point outside lotes/; the call must throw ArgumentException
            // instead of reading there.
            consulta.ConsultarLoteRpsEnvio.Protocolo = "1/../../fora";
            string resposta = null;
            Assert.Throws<ArgumentException>(() => plugin.BeltaroConsultarLoteRps(consulta, url, null, ref resposta));
        }

        [Fact]
        public void SenhaFicaForaDoLog()
        {
            Cancela(Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml")), "segredo123");
            string log = File.ReadAllText("nfse.log");
            Assert.DoesNotContain("segredo123", log);
            // Splitting on **** gives one more piece than there are matches, so Length - 1 == 2
            // means the mask appears exactly twice.
            Assert.Equal(2, log.Split(new[] { "****" }, StringSplitOptions.None).Length - 1);
        }

        // o pedido como o servico o recebe, depois de mudar a amostra
        private System.Collections.Generic.Dictionary<string, string> Recebido(Action<tcInfDeclaracaoPrestacaoServico> muda)
        {
            BeltaroEnviarLoteRpsEnvio envio = Amostra<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            muda(Rps(envio));
            // Each call issues a new note and returns the raw element texts the service stored for
            // it, untrimmed.
            return sigiss.Program.Notas[Envia(envio)].Pedido;
        }

        [Fact]
        public void ConverteEnviarLoteRpsEnvioComoOServicoRecebe()
        {
            var amostra = Recebido(inf => { });
            // Values from the unchanged sample: amounts with a decimal comma, and tomador_im
            // empty.
            Assert.Equal("tt", amostra["situacao"]);
            Assert.Equal("50,00", amostra["retencao_iss"]);
            Assert.Equal("1000,00", amostra["valor"]);
            Assert.Equal("0", amostra["outro_municipio"]);
            Assert.Equal("4", amostra["tomador_tipo"]);
            Assert.Equal("44555666000177", amostra["tomador_cnpj"]);
            Assert.Equal("", amostra["tomador_im"]);
            // Each case below starts from a fresh sample and changes one field.
            Assert.Equal("tp", Recebido(inf => inf.Servico.IssRetido = 2)["situacao"]);
            Assert.Equal("nt", Recebido(inf => inf.Servico.Valores.ValorIss = 0)["situacao"]);
            var outro = Recebido(inf => inf.Servico.CodigoMunicipio = 3509502);
            Assert.Equal("1", outro["outro_municipio"]);
            Assert.Equal("3509502", outro["cod_outro_municipio"]);
            Assert.Equal("3", Recebido(inf => inf.Tomador.Endereco.CodigoMunicipio = 3522604)["tomador_tipo"]);
            Assert.Equal("2", Recebido(inf => inf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf)["tomador_tipo"]);
            var exterior = Recebido(inf => inf.Tomador.Endereco.Uf = "EX");
            Assert.Equal("5", exterior["tomador_tipo"]);
            // With Uf EX the tomador's cnpj and city code are sent empty.
            Assert.Equal("", exterior["tomador_cnpj"]);
            Assert.Equal("", exterior["tomador_cod_cidade"]);
        }
    }
}
