using nfsecomum;
using plugins;
using Xunit;

namespace tests
{
    public class PluginTests
    {
        private readonly IPluginSolucao plugin = new plugin_sigiss_itapira();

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
    }
}
