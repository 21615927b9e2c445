/*
 * Typed SOAP client for the urn:sigiss_ws service: WebServiceSigISS wraps a tcDescricaoRps or a
 * tcDadosCancelaNota in a document-style request and reads back a tcRetornoNota together with an
 * array of tcEstruturaDescricaoErros. The other classes are public-field types that XmlSerializer
 * maps one field to one element in urn:sigiss_ws, so field names and their declaration order are
 * what goes on the wire. No address is set in this class; calls go to the inherited Url property.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// SOAP client of the SigISS web service (urn:sigiss_ws), in the form of a web reference, with the
// two operations and the fields that the plug-in uses.
namespace nfse_sigiss_itapira
{
    [WebServiceBinding(Name = "sigiss_wsBinding", Namespace = "urn:sigiss_ws")]
    public class WebServiceSigISS : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("urn:sigiss_ws#GerarNota", RequestNamespace = "urn:sigiss_ws", ResponseNamespace = "urn:sigiss_ws")]
        [return: XmlElement("RetornoNota")]
        public tcRetornoNota GerarNota(tcDescricaoRps DescricaoRps, out tcEstruturaDescricaoErros[] DescricaoErros)
        {
            // Invoke returns the return value first and then the out parameters in order, so index
            // 0 is RetornoNota and index 1 is DescricaoErros.
            object[] results = Invoke("GerarNota", new object[] { DescricaoRps });
            DescricaoErros = (tcEstruturaDescricaoErros[])results[1];
            return (tcRetornoNota)results[0];
        }

        [SoapDocumentMethod("urn:sigiss_ws#CancelarNota", RequestNamespace = "urn:sigiss_ws", ResponseNamespace = "urn:sigiss_ws")]
        [return: XmlElement("RetornoNota")]
        public tcRetornoNota CancelarNota(tcDadosCancelaNota DadosCancelaNota, out tcEstruturaDescricaoErros[] DescricaoErros)
        {
            // Same layout as GerarNota: result at index 0, errors at index 1.
            object[] results = Invoke("CancelarNota", new object[] { DadosCancelaNota });
            DescricaoErros = (tcEstruturaDescricaoErros[])results[1];
            return (tcRetornoNota)results[0];
        }
    }

    /// <summary>
    /// Amounts and taxes are strings, so their text, decimal separator included, is sent exactly as
    /// the caller formats it; dates go as separate day, month and year integers. The @ only lets
    /// the keyword base be a field name, and the element is still named base.
    /// </summary>
    [XmlType(Namespace = "urn:sigiss_ws")]
    public class tcDescricaoRps
    {
        public string ccm;
        public string cnpj;
        public string senha;
        public string aliquota_simples;
        public int servico;
        public string situacao;
        public string valor;
        public string @base;
        public string descricaoNF;
        public int tomador_tipo;
        public string tomador_cnpj;
        public string tomador_email;
        public string tomador_ie;
        public string tomador_im;
        public string tomador_razao;
        public string tomador_fone;
        public string tomador_endereco;
        public string tomador_numero;
        public string tomador_complemento;
        public string tomador_bairro;
        public string tomador_CEP;
        public string tomador_cod_cidade;
        public int rps_num;
        public string rps_serie;
        public int rps_dia;
        public int rps_mes;
        public int rps_ano;
        public int outro_municipio;
        public int cod_outro_municipio;
        public string retencao_iss;
        public string pis;
        public string cofins;
        public string inss;
        public string irrf;
        public string csll;
        public int dia_emissao;
        public int mes_emissao;
        public int ano_emissao;
    }

    [XmlType(Namespace = "urn:sigiss_ws")]
    public class tcDadosCancelaNota
    {
        /// <summary>
        /// ccm is an int here but a string in tcDescricaoRps, so a cancellation needs a numeric
        /// ccm.
        /// </summary>
        public int ccm;
        public string cnpj;
        public string senha;
        public int nota;
        public string motivo;
    }

    [XmlType(Namespace = "urn:sigiss_ws")]
    public class tcDadosConsultaNota
    {
        public int nota;
        public string serie;
        public string valor;
        public string prestador_cnpj;
        public int prestador_ccm;
        public string autenticidade;
    }

    [XmlType(Namespace = "urn:sigiss_ws")]
    public class tcRetornoNota
    {
        /// <summary>
        /// Elements missing from the reply leave these fields at 0 or null.
        /// </summary>
        public int Resultado;
        public int Nota;
        public string autenticidade;
    }

    [XmlType(Namespace = "urn:sigiss_ws")]
    public class tcEstruturaDescricaoErros
    {
        public int id;
        public string DescricaoProcesso;
        public string DescricaoErro;
    }
}
