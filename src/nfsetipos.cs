/*
 * XmlSerializer mappings for the part of the ABRASF NFS-e schema that the plug-in reads and
 * writes, all in the namespace held by Abrasf.Ns. Request and response classes carry XmlRoot so
 * each can be a document of its own, while the tc* types are nested content. Responses that hold
 * either a result or a message list keep it in one object field whose runtime type picks the
 * element name, and optional numbers follow the Specified convention. Elements are written in
 * field declaration order, so reordering fields reorders the XML.
 */
using System;
using System.Xml.Serialization;

// ABRASF NFS-e v2 classes (nfse.xsd), with the members that the plug-in uses.
namespace nfsetipos
{
    public static class Abrasf
    {
        /// <summary>
        /// Every XmlType and XmlRoot here, and the qualified members in nfsecomum, use this one
        /// constant.
        /// </summary>
        public const string Ns = "http://www.abrasf.org.br/nfse.xsd";
    }

    /// <summary>
    /// IncludeInSchema = false keeps the enum out of exported schemas; its member names must equal
    /// the XmlElement names on tcCpfCnpj.Item.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns, IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCpfCnpj
    {
        /// <summary>
        /// XmlChoiceIdentifier writes Item as Cnpj or Cpf according to ItemElementName and sets
        /// ItemElementName when reading. Its default is Cnpj, the member with value 0, so an object
        /// with only Item set is written as Cnpj.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string Cep;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoRps
    {
        /// <summary>
        /// A string typed nonNegativeInteger keeps the text unparsed, so leading zeros such as 0001
        /// stay as given.
        /// </summary>
        [XmlElement(DataType = "nonNegativeInteger")]
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataType date writes only the date part, and reading gives midnight.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
    }

    /// <summary>
    /// Each xxxSpecified flag decides whether its sibling is written and is set true when that
    /// element is read; with the flag false the value is dropped even if non-zero. ValorServicos
    /// has no flag and is always written.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string ItemListaServico;
        public string Discriminacao;
        /// <summary>
        /// No Specified flag, so CodigoMunicipio is always written, as 0 when never set.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcLoteRps
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        /// <summary>
        /// Written as a ListaRps wrapper holding one Rps element per entry.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = Abrasf.Ns, IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        NumeroLote,
        DataRecebimento,
        Protocolo,
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays of equal length: ItemsElementName[i]
        /// names the element for Items[i], whose type must match that name, string for NumeroLote
        /// and Protocolo and DateTime for DataRecebimento. For example names {NumeroLote,
        /// Protocolo} with items {"15", "1"} write a NumeroLote element 15 followed by a Protocolo
        /// element 1.
        /// </summary>
        [XmlElement("NumeroLote", typeof(string), DataType = "nonNegativeInteger")]
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        /// <summary>
        /// Has no Specified flag, unlike the three above, so it is always written.
        /// </summary>
        public decimal ValorLiquidoNfse;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfNfse
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// Without a DataType this is an xs:dateTime and keeps the time of day, unlike
        /// tcInfRps.DataEmissao.
        /// </summary>
        public DateTime DataEmissao;
        public tcValoresNfse ValoresNfse;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Always written; the tests expect 4 after a note is issued and 3 after a refusal.
        /// </summary>
        public sbyte Situacao;
        /// <summary>
        /// The runtime type of Item picks the element: ListaNfse for a
        /// ConsultarLoteRpsRespostaListaNfse, ListaMensagemRetorno for a ListaMensagemRetorno; null
        /// writes neither, and any other type makes Serialize throw.
        /// </summary>
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Same choice by type as ConsultarLoteRpsResposta.Item, but a single CompNfse is written
        /// directly, with no ListaNfse wrapper.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        /// <summary>
        /// Only the start of the range is mapped; the tests query with just this number.
        /// </summary>
        [XmlElement(DataType = "nonNegativeInteger")]
        public string NumeroNfseInicial;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoNfse
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// Written only when CodigoCancelamentoSpecified is true.
        /// </summary>
        public sbyte CodigoCancelamento;
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
        /// <summary>
        /// Written as an Id attribute of InfPedidoCancelamento rather than a child element.
        /// </summary>
        [XmlAttribute(DataType = "ID")]
        public string Id;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHora;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
        [XmlAttribute]
        public string versao;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class RetCancelamento
    {
        /// <summary>
        /// Repeated directly under RetCancelamento with no wrapper; the cancel test reads the note
        /// number from inside it.
        /// </summary>
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns)]
    public class CancelarNfseResposta
    {
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }
}
