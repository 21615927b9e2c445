// Stand-in for the city of Itapira's SigISS web service, which can't be reached here: an
// HttpListener on http://127.0.0.1:PORT/ that answers the SOAP operations GerarNota and
// CancelarNota of the plug-in's WebServiceSigISS client, and keeps the notes it issues in memory
// while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace sigiss
{
    public class Nota
    {
        public int Numero;
        public string Autenticidade;
        public Dictionary<string, string> Pedido;
        public bool Cancelada;
    }

    public static class Program
    {
        // notas emitidas, pelo numero
        public static readonly Dictionary<int, Nota> Notas = new Dictionary<int, Nota>();

        public static void Main(string[] args)
        {
            string prefixo = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            Console.WriteLine("SigISS stand-in listening on " + prefixo);
            while (true)
            {
                HttpListenerContext ctx = ouvinte.GetContext();
                string corpo;
                try
                {
                    corpo = Atende(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                    ctx.Response.StatusCode = 200;
                }
                catch (Exception e)
                {
                    corpo = Envelope("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>");
                    ctx.Response.StatusCode = 500;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(corpo);
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        // le a operacao do Body e os campos do seu parametro
        private static string Atende(string pedido)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(pedido);
            XmlElement operacao = null;
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                if (n.LocalName == "Body")
                    operacao = (XmlElement)n.SelectSingleNode("*");
            Dictionary<string, string> campos = new Dictionary<string, string>();
            foreach (XmlNode campo in operacao.SelectSingleNode("*").ChildNodes)
                campos[campo.LocalName] = campo.InnerText;
            List<string[]> erros = new List<string[]>();
            Nota nota;
            if (operacao.LocalName == "GerarNota")
                nota = GerarNota(campos, erros);
            else if (operacao.LocalName == "CancelarNota")
                nota = CancelarNota(campos, erros);
            else
                throw new InvalidOperationException("operacao desconhecida: " + operacao.LocalName);
            StringBuilder resp = new StringBuilder("<" + operacao.LocalName + "Response xmlns=\"urn:sigiss_ws\"><RetornoNota>");
            resp.Append("<Resultado>" + (erros.Count == 0 ? 1 : 0) + "</Resultado>");
            resp.Append("<Nota>" + (erros.Count == 0 ? nota.Numero : 0) + "</Nota>");
            if (erros.Count == 0)
                resp.Append("<autenticidade>" + nota.Autenticidade + "</autenticidade>");
            resp.Append("</RetornoNota><DescricaoErros>");
            foreach (string[] erro in erros)
            {
                resp.Append("<tcEstruturaDescricaoErros><id>" + erro[0] + "</id>");
                if (erro[2] != null)
                    resp.Append("<DescricaoProcesso>" + SecurityElement.Escape(erro[2]) + "</DescricaoProcesso>");
                resp.Append("<DescricaoErro>" + SecurityElement.Escape(erro[1]) + "</DescricaoErro></tcEstruturaDescricaoErros>");
            }
            resp.Append("</DescricaoErros></" + operacao.LocalName + "Response>");
            return Envelope(resp.ToString());
        }

        private static string Envelope(string corpo)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>";
        }

        private static string Campo(Dictionary<string, string> campos, string nome)
        {
            string valor;
            return campos.TryGetValue(nome, out valor) ? valor.Trim() : "";
        }

        private static Nota GerarNota(Dictionary<string, string> campos, List<string[]> erros)
        {
            foreach (string nome in new[] { "cnpj", "ccm", "senha", "descricaoNF" })
                if (Campo(campos, nome) == "")
                    erros.Add(new[] { (erros.Count + 1).ToString(), "Campo " + nome + " nao informado", "Informe o campo " + nome });
            int inteiro;
            foreach (string nome in new[] { "servico", "rps_num" })
                if (!int.TryParse(Campo(campos, nome), out inteiro) || inteiro <= 0)
                    erros.Add(new[] { (erros.Count + 1).ToString(), "Campo " + nome + " invalido", null });
            // valores chegam com virgula decimal, ex. "1000,00"
            decimal valor;
            if (!decimal.TryParse(Campo(campos, "valor"), NumberStyles.Number, new CultureInfo("pt-BR"), out valor) || valor <= 0)
                erros.Add(new[] { (erros.Count + 1).ToString(), "Valor da nota deve ser maior que zero", "Informe o valor com virgula decimal" });
            if (erros.Count > 0)
                return null;
            Nota nota = new Nota();
            nota.Numero = Notas.Count + 1;
            nota.Pedido = campos;
            string texto = nota.Numero + "|" + Campo(campos, "cnpj") + "|" + Campo(campos, "ccm") + "|" + Campo(campos, "rps_num") + "|" + valor.ToString(CultureInfo.InvariantCulture);
            using (SHA1 sha = SHA1.Create())
                nota.Autenticidade = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(texto))).Replace("-", "").Substring(0, 10);
            Notas[nota.Numero] = nota;
            return nota;
        }

        private static Nota CancelarNota(Dictionary<string, string> campos, List<string[]> erros)
        {
            int numero;
            Nota nota;
            int.TryParse(Campo(campos, "nota"), out numero);
            if (!Notas.TryGetValue(numero, out nota) || Campo(nota.Pedido, "cnpj") != Campo(campos, "cnpj") || Campo(nota.Pedido, "ccm") != Campo(campos, "ccm"))
                erros.Add(new[] { "20", "Nota " + numero + " nao encontrada para o prestador", null });
            else if (Campo(nota.Pedido, "senha") != Campo(campos, "senha"))
                erros.Add(new[] { "21", "Senha invalida", "Informe a senha do prestador" });
            else if (nota.Cancelada)
                erros.Add(new[] { "22", "Nota " + numero + " ja cancelada", null });
            else
                nota.Cancelada = true;
            return nota;
        }
    }
}
