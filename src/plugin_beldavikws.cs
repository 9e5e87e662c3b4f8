/*
 * Adapts the integrator's nfsetipos request and reply objects to an NFS-e web service that uses
 * the ABRASF 2.03 schema held in nfse_beldavikws, with one public method per operation. Each
 * operation converts its request with a Converte...Envio method, serializes it with Serializa,
 * wraps it in a SOAP envelope and posts it through Transmite, then unwraps the reply with
 * GetReturn. Lot sending and lot queries deserialize that reply into the service's types and
 * convert it back. The NFS-e lookups and cancellation instead read single elements from the reply
 * XML and build the integrator's reply text by hand. A failure along that path ends in the
 * operation's catch, which puts an E99 reply from RespostaErro into resposta instead of letting
 * the exception escape.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Globalization;
using plugins;
using nfsetipos;
using Funcoes;
using nfse_beldavikws;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao. Every operation takes the endpoint URL and client
    /// certificate from the caller on each call and returns its result through a ref string.
    /// </summary>
    public class plugin_beldavikws : nfsecomum.IPluginSolucao
    {
        private const String VERSAONOVA = "6";

        private const String VERSAO = "v6 29/11/2024";

        private const String CABECALHO = "<cabecalho versao=\"2.03\"><versaoDados>2.03</versaoDados></cabecalho>";
        /// <summary>
        /// Written as the versao attribute of each sent LoteRps, of the NFS-e built in
        /// ConverteEnviarLoteRpsSincronoResposta and of the cancellation built in
        /// ConverteCancelarNfseResposta. The lot and range query conversions write "2.00" instead.
        /// </summary>
        private const String VERSAO_ABRASF = "2.03";
        /// <summary>
        /// Used as the default namespace of every reply root this class writes by hand, and as the
        /// namespace of the root that Serializa substitutes when it is given a root name.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        string protocolo;

        /// <summary>
        /// Overwrites the caller's string with VERSAONOVA and ignores the incoming value.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both ref strings are overwritten with fixed endpoints. Only the production address uses
        /// https, and Transmite attaches the client certificate and installs ValidaCertificado only
        /// for https URLs.
        /// </summary>
        public void RetornaURLs(ref String producao, ref String homologacao)
        {
            producao = "https://tributario.MUNICIPIO.UF.gov.br/services/Abrasf23?wsdl";
            homologacao = "http://tbhomologacao.MUNICIPIO.UF.gov.br/services/Abrasf23?wsdl";
        }

        /// <summary>
        /// Runs the full typed round trip: request conversion, serialization under the type's own
        /// root, the SOAP call RecepcionarLoteRps, unwrapping by GetReturn, and deserialization
        /// into the service's EnviarLoteRpsResposta. That reply is then converted back to the
        /// nfsetipos reply, which is serialized again for resposta. An empty reply from Transmite
        /// makes GetReturn throw, and a reply whose root does not match makes Desserializa throw;
        /// both cases land in the catch.
        /// </summary>
        public void EnviarLoteRps(String url, X509Certificate2 certificado, nfsetipos.BeltaroEnviarLoteRpsEnvio envio, ref String resposta)
        {
            try
            {
                string resp = GetReturn(Transmite(url, certificado, "RecepcionarLoteRps", Serializa(ConverteEnviarLoteRpsEnvio(envio))));
                resposta = Serializa(ConverteEnviarLoteRpsResposta(Desserializa<nfse_beldavikws.EnviarLoteRpsResposta>(resp)));
            }
            catch (Exception ex)
            {
                resposta = RespostaErro("EnviarLoteRpsResposta", ex);
            }
        }

        /// <summary>
        /// The same lot as EnviarLoteRps, sent under the root element EnviarLoteRpsSincronoEnvio.
        /// </summary>
        public void EnviarLoteRpsSincrono(String url, X509Certificate2 certificado, nfsetipos.BeltaroEnviarLoteRpsEnvio envio, ref String resposta)
        {
            try
            {
                string resp = GetReturn(Transmite(url, certificado, "RecepcionarLoteRpsSincrono", Serializa(ConverteEnviarLoteRpsEnvio(envio), "EnviarLoteRpsSincronoEnvio")));
                // The synchronous reply is read as EnviarLoteRpsSincronoResposta, whose Item can
                // carry the issued NFS-e directly. The asynchronous reply instead carries lot
                // number, receipt date and protocol items.
                resposta = Serializa(ConverteEnviarLoteRpsSincronoResposta(Desserializa<nfse_beldavikws.EnviarLoteRpsSincronoResposta>(resp)));
            }
            catch (Exception ex)
            {
                resposta = RespostaErro("EnviarLoteRpsSincronoResposta", ex);
            }
        }

        public void ConsultarLoteRps(String url, X509Certificate2 certificado, nfsetipos.BeltaroConsultarLoteRpsEnvio envio, ref String resposta)
        {
            try
            {
                // Same typed round trip as EnviarLoteRps, sent as ConsultarLoteRps with the
                // provider and protocol taken from the request.
                string resp = GetReturn(Transmite(url, certificado, "ConsultarLoteRps", Serializa(ConverteConsultarLoteRpsEnvio(envio))));
                resposta = Serializa(ConverteConsultarLoteRpsResposta(Desserializa<nfse_beldavikws.ConsultarLoteRpsResposta>(resp)));
            }
            catch (Exception ex)
            {
                resposta = RespostaErro("ConsultarLoteRpsResposta", ex);
            }
        }

        public void ConsultarNfseRps(String url, X509Certificate2 certificado, nfsetipos.BeltaroConsultarNfseRpsEnvio envio, ref String resposta)
        {
            try
            {
                string resp = GetReturn(Transmite(url, certificado, "ConsultarNfsePorRps", Serializa(ConverteConsultarNfseRpsEnvio(envio))));
                // The reply is not deserialized here. ConverteConsultarNfseRpsRespostaOrig reads
                // it as loose XML and uses the request only for the provider CNPJ, which selects
                // configurator options in MontaCompNfse.
                resposta = ConverteConsultarNfseRpsRespostaOrig(resp, envio);
            }
            catch (Exception ex)
            {
                resposta = RespostaErro("ConsultarNfseRpsResposta", ex);
            }
        }

        public void ConsultarNfse(String url, X509Certificate2 certificado, nfsetipos.BeltaroConsultarNfseEnvio envio, ref String resposta)
        {
            try
            {
                // The integrator's ConsultarNfse maps to the service's range query
                // ConsultarNfsePorFaixa. ConverteConsultarNfseFaixaRespostaOrig catches its own
                // exceptions, so this catch is reached by failures before that step: conversion,
                // transport or GetReturn.
                string resp = GetReturn(Transmite(url, certificado, "ConsultarNfsePorFaixa", Serializa(ConverteConsultarNfseEnvio(envio))));
                resposta = ConverteConsultarNfseFaixaRespostaOrig(resp, envio);
            }
            catch (Exception ex)
            {
                resposta = RespostaErro("ConsultarNfseFaixaResposta", ex);
            }
        }

        public void CancelarNfse(String url, X509Certificate2 certificado, nfsetipos.BeltaroCancelarNfseEnvio envio, ref String resposta)
        {
            try
            {
                string resp = GetReturn(Transmite(url, certificado, "CancelarNfse", Serializa(ConverteCancelarNfseEnvio(envio))));
                // The CNPJ is passed in from the request because TrataRespostaCancelarNfse writes
                // it into the confirmation; it does not read it from the service's reply.
                resposta = TrataRespostaCancelarNfse(resp, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            }
            catch (Exception ex)
            {
                resposta = RespostaErro("CancelarNfseResposta", ex);
            }
        }

        /// <summary>
        /// Serializes without an XML declaration. A root name replaces the type's own root element.
        /// </summary>
        private static string Serializa(object obj, string raiz = null)
        {
            // With a root name, an XmlRootAttribute override renames the root element and also
            // puts it in NAMESPACE, so the renamed element keeps the ABRASF namespace.
            XmlSerializer serializador = raiz == null ? new XmlSerializer(obj.GetType())
                : new XmlSerializer(obj.GetType(), new XmlRootAttribute(raiz) { Namespace = NAMESPACE });
            StringBuilder xml = new StringBuilder();
            // Writing into a StringBuilder produces a UTF-16 string. Omitting the declaration
            // keeps the text from announcing utf-16 once Transmite places it inside the UTF-8 SOAP
            // body.
            using (XmlWriter escritor = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
                serializador.Serialize(escritor, obj);
            return xml.ToString();
        }

        private static T Desserializa<T>(string xml)
        {
            // XmlSerializer throws InvalidOperationException when the root element or its
            // namespace does not match T, for example when an error document of another shape
            // comes back. Callers rely on their own catch for that.
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        /// <summary>
        /// A failed call ("" from Transmite makes GetReturn throw) or any exception: the operation's
        /// standard reply element with one E99 message carrying the exception text, as in
        /// TrataRespostaCancelarNfse's catch.
        /// </summary>
        private static string RespostaErro(string elemento, Exception ex)
        {
            nfsecomum.Log.WriteLine("ERRO " + elemento + ": " + ex.Message);
            // SecurityElement.Escape keeps characters such as < or & in an exception text from
            // breaking the XML of the reply. The root carries NAMESPACE as its default namespace.
            return "<" + elemento + " xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(ex.Message) +
                "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + elemento + ">";
        }

        /// <summary>
        /// Transmite registers this callback through the static ServicePointManager, so it decides
        /// for every HTTPS connection made through ServicePointManager in the process afterwards.
        /// It logs the server certificate's subject and accepts only when the TLS stack reported no
        /// policy errors.
        /// </summary>
        private static bool ValidaCertificado(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Turns the unwrapped cancel reply into the integrator's CancelarNfseResposta text by
        /// element lookup instead of deserialization. Each lookup takes the first element of that
        /// local name in document order, in any namespace, so a reply carrying two Numero elements
        /// supplies the first one.
        /// </summary>
        private string TrataRespostaCancelarNfse(string resp, string cnpj)
        {
            //Converter retorno dos outros padroes para o abrasf

            try
            {
                XmlDocument xmlResposta = new XmlDocument();
                xmlResposta.XmlResolver = null;
                // Text that is not valid XML throws here, and the catch below answers with E99.
                xmlResposta.LoadXml(resp);

                //verifica se existe tag CancelarNfseResult
                XmlNodeList nlitens = xmlResposta.GetElementsByTagName("CancelarNfseResult", "*");
                if (nlitens != null && nlitens.Count > 0)
                {
                    // resp has already been through GetReturn. If the answer is still wrapped in a
                    // CancelarNfseResult element, the XML text inside it is parsed as the new
                    // document and replaces the old one.
                    xmlResposta.LoadXml(nlitens[0].InnerText); //pega o RetCancelamento
                }

                XmlNodeList nElementoInscricaoMunicipal = xmlResposta.GetElementsByTagName("InscricaoMunicipal", "*");
                XmlNodeList nElementoDataHora = xmlResposta.GetElementsByTagName("DataHora", "*");

                XmlNodeList nElementoNumero = xmlResposta.GetElementsByTagName("Numero", "*");
                XmlNodeList nElementoCodigoCancelamento = xmlResposta.GetElementsByTagName("CodigoCancelamento", "*");
                XmlNodeList nElementoCodigoMunicipio = xmlResposta.GetElementsByTagName("CodigoMunicipio", "*");

                //verificar se veio listamensagemretorno
                XmlNodeList nElementoSucesso = xmlResposta.GetElementsByTagName("Sucesso", "*");
                XmlNodeList nElementoMensagemRetorno = xmlResposta.GetElementsByTagName("ListaMensagemRetorno", "*");

                // A ListaMensagemRetorno anywhere in the reply takes priority over any
                // confirmation data. Its inner XML is copied unchanged, so each MensagemRetorno
                // keeps the children it was sent with.
                if (nElementoMensagemRetorno != null && nElementoMensagemRetorno.Count > 0)
                {
                    return "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>"
                        + nElementoMensagemRetorno[0].InnerXml + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
                else
                {
                    // The success text is assembled from the first Numero, InscricaoMunicipal,
                    // CodigoMunicipio, CodigoCancelamento and DataHora found. If any of them is
                    // missing, the [0] indexer yields null and the InnerText access throws into
                    // the catch, so a partial confirmation becomes an E99 reply. The document
                    // number always goes into a Cnpj element, and NfseCancelamento versao is fixed
                    // at 2.00.
                    return "<?xml version=\"1.0\" ?>" +
                           "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\">" +
                              "<RetCancelamento>" +
                              "<NfseCancelamento versao=\"2.00\">" +
                              "<Confirmacao>" +
                              "<Pedido>" +
                              "<InfPedidoCancelamento>" +
                              "<IdentificacaoNfse>" +
                              "<Numero>" + nElementoNumero[0].InnerText + "</Numero>" +
                              "<CpfCnpj><Cnpj>" + cnpj + "</Cnpj></CpfCnpj>" +
                              "<InscricaoMunicipal>" + nElementoInscricaoMunicipal[0].InnerText + "</InscricaoMunicipal>" +
                              "<CodigoMunicipio>" + nElementoCodigoMunicipio[0].InnerText + "</CodigoMunicipio>" +
                              "</IdentificacaoNfse>" +
                              "<CodigoCancelamento>" + nElementoCodigoCancelamento[0].InnerText + "</CodigoCancelamento>" +
                              "</InfPedidoCancelamento>" +
                              "</Pedido>" +
                              "<DataHora>" + nElementoDataHora[0].InnerText + "</DataHora>" +
                              "</Confirmacao>" +
                              "</NfseCancelamento>" +
                              "</RetCancelamento>" +
                              "</CancelarNfseResposta>";
                }
            }
            catch (Exception ex)
            {
                // Logs the failure and returns a one-message E99 reply in the same root and
                // namespaces as the other two branches.
                nfsecomum.Log.WriteLine("ERRO TrataRespostaCancelarNfse(): " + ex.Message);
                return "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
        }


        /// <summary>
        /// Builds the service's lot from the integrator's lot, with one declaration per RPS.
        /// orig.ComplementoServicos runs in parallel with ListaRps, index for index, and is read
        /// for the country code.
        /// </summary>
        public nfse_beldavikws.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_beldavikws.EnviarLoteRpsEnvio dest = new nfse_beldavikws.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_beldavikws.tcLoteRps();
            dest.LoteRps.versao = plugin_beldavikws.VERSAO_ABRASF;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_beldavikws.tcCpfCnpj();
            // Any choice other than Cnpj is sent as Cpf. The same two-way mapping is repeated for
            // every CpfCnpj in these conversions.
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_beldavikws.ItemChoiceType.Cnpj : nfse_beldavikws.ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // Both source arrays are walked with QuantidadeRps as the count, not with their own
            // lengths. ListaRps and ComplementoServicos must each hold at least QuantidadeRps
            // entries: fewer throws IndexOutOfRangeException into the operation's catch, and extra
            // entries are left out. A QuantidadeRps of 0 sends an empty ListaRps.
            dest.LoteRps.ListaRps = new nfse_beldavikws.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_beldavikws.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_beldavikws.tcInfDeclaracaoPrestacaoServico();
                nfse_beldavikws.tcInfDeclaracaoPrestacaoServico infdest = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infsorig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                infdest.Rps = new nfse_beldavikws.tcInfRps();
                nfse_beldavikws.tcInfRps rpsdest = infdest.Rps;
                nfsetipos.tcInfRps rpsorig = infsorig.Rps;

                infdest.Competencia = infsorig.Competencia;
                infdest.Servico = new nfse_beldavikws.tcDadosServico();
                nfse_beldavikws.tcDadosServico servicodest = infdest.Servico;
                nfsetipos.tcDadosServico servicoorig = infsorig.Servico;

                rpsdest.IdentificacaoRps = new nfse_beldavikws.tcIdentificacaoRps();
                rpsdest.IdentificacaoRps.Numero = rpsorig.IdentificacaoRps.Numero;
                rpsdest.IdentificacaoRps.Serie = rpsorig.IdentificacaoRps.Serie;
                rpsdest.IdentificacaoRps.Tipo = rpsorig.IdentificacaoRps.Tipo;
                rpsdest.DataEmissao = rpsorig.DataEmissao;
                rpsdest.Status = rpsorig.Status;
                // RpsSubstituido is cleared for every RPS, so a substitution reference in the
                // source is not sent.
                rpsdest.RpsSubstituido = null;

                // XmlSerializer leaves out an optional value whose matching ...Specified flag is
                // false. For that reason each value here and below is copied together with its
                // flag; copying only the value would leave it out of the XML.
                infdest.RegimeEspecialTributacaoSpecified = infsorig.RegimeEspecialTributacaoSpecified;
                infdest.RegimeEspecialTributacao = infsorig.RegimeEspecialTributacao;
                infdest.OptanteSimplesNacional = infsorig.OptanteSimplesNacional;
                infdest.IncentivoFiscal = infsorig.IncentivoFiscal;

                servicodest.Valores = new nfse_beldavikws.tcValoresDeclaracaoServico();
                nfse_beldavikws.tcValoresDeclaracaoServico valoresdest = servicodest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresorig = servicoorig.Valores;
                valoresdest.ValorServicos = valoresorig.ValorServicos;
                valoresdest.ValorDeducoes = valoresorig.ValorDeducoes;
                valoresdest.ValorDeducoesSpecified = valoresorig.ValorDeducoesSpecified;
                valoresdest.ValorPis = valoresorig.ValorPis;
                valoresdest.ValorPisSpecified = valoresorig.ValorPisSpecified;
                valoresdest.ValorCofins = valoresorig.ValorCofins;
                valoresdest.ValorCofinsSpecified = valoresorig.ValorCofinsSpecified;
                valoresdest.ValorInss = valoresorig.ValorInss;
                valoresdest.ValorInssSpecified = valoresorig.ValorInssSpecified;
                valoresdest.ValorIr = valoresorig.ValorIr;
                valoresdest.ValorIrSpecified = valoresorig.ValorIrSpecified;
                valoresdest.ValorCsll = valoresorig.ValorCsll;
                valoresdest.ValorCsllSpecified = valoresorig.ValorCsllSpecified;
                valoresdest.OutrasRetencoes = valoresorig.OutrasRetencoes;
                valoresdest.OutrasRetencoesSpecified = valoresorig.OutrasRetencoesSpecified;
                valoresdest.ValorIss = valoresorig.ValorIss;
                valoresdest.ValorIssSpecified = valoresorig.ValorIssSpecified;
                valoresdest.Aliquota = valoresorig.Aliquota;
                valoresdest.AliquotaSpecified = valoresorig.AliquotaSpecified;
                valoresdest.DescontoIncondicionado = valoresorig.DescontoIncondicionado;
                valoresdest.DescontoIncondicionadoSpecified = valoresorig.DescontoIncondicionadoSpecified;
                valoresdest.DescontoCondicionado = valoresorig.DescontoCondicionado;
                valoresdest.DescontoCondicionadoSpecified = valoresorig.DescontoCondicionadoSpecified;

                servicodest.IssRetido = servicoorig.IssRetido;
                servicodest.ResponsavelRetencaoSpecified = servicoorig.ResponsavelRetencaoSpecified;
                servicodest.ResponsavelRetencao = servicoorig.ResponsavelRetencao;
                // The dotted service item becomes an enum member, for example "14.01" is looked up
                // as Item1401. A code with no matching member is sent as Item0101, with only a log
                // line to show it.
                servicodest.ItemListaServico = RetornaItemLista(servicoorig.ItemListaServico);
                servicodest.CodigoCnaeSpecified = servicoorig.CodigoCnaeSpecified;
                servicodest.CodigoCnae = servicoorig.CodigoCnae;
                servicodest.CodigoTributacaoMunicipio = servicoorig.CodigoTributacaoMunicipio;
                servicodest.Discriminacao = servicoorig.Discriminacao;
                servicodest.CodigoMunicipio = servicoorig.CodigoMunicipio;
                // The branch is chosen by the complement entry at the same index, while the
                // non-null branch copies the service's own CodigoPais. When the complement has no
                // country code, the service is sent "1058" whatever it held.
                if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                {
                    servicodest.CodigoPais = servicoorig.CodigoPais;
                }
                else
                    servicodest.CodigoPais = "1058";
                servicodest.ExigibilidadeISS = servicoorig.ExigibilidadeISS;
                // MunicipioIncidencia is sent only for ExigibilidadeISS 1, 6 or 7, and then equals
                // the service's CodigoMunicipio. For any other value, such as 2, the Specified
                // flag stays false and the element is left out.
                servicodest.MunicipioIncidenciaSpecified = false;
                if (servicoorig.ExigibilidadeISS == 1 || servicoorig.ExigibilidadeISS == 6 ||
                    servicoorig.ExigibilidadeISS == 7)
                {
                    servicodest.MunicipioIncidenciaSpecified = true;
                    servicodest.MunicipioIncidencia = servicoorig.CodigoMunicipio;

                }
                servicodest.NumeroProcesso = servicoorig.NumeroProcesso;

                infdest.Prestador = new nfse_beldavikws.tcIdentificacaoPrestador();
                infdest.Prestador.CpfCnpj = new nfse_beldavikws.tcCpfCnpj();
                // The provider of every RPS is taken from the lot header, so all declarations in
                // one lot carry the lot's CpfCnpj and InscricaoMunicipal.
                infdest.Prestador.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_beldavikws.ItemChoiceType.Cnpj : nfse_beldavikws.ItemChoiceType.Cpf;
                infdest.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                infdest.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

                infdest.Tomador = new nfse_beldavikws.tcDadosTomador();
                nfse_beldavikws.tcDadosTomador tomadordest = infdest.Tomador;
                nfsetipos.tcDadosTomador tomadororig = infsorig.Tomador;

                // The taker's identification, and its CpfCnpj inside it, are created only when
                // present in the source. A taker without a document is therefore sent with
                // RazaoSocial, address and contact alone.
                if (tomadororig.IdentificacaoTomador != null)
                {
                    tomadordest.IdentificacaoTomador = new nfse_beldavikws.tcIdentificacaoTomador();
                    if (tomadororig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tomadordest.IdentificacaoTomador.CpfCnpj = new nfse_beldavikws.tcCpfCnpj();
                        tomadordest.IdentificacaoTomador.CpfCnpj.ItemElementName = (tomadororig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_beldavikws.ItemChoiceType.Cnpj : nfse_beldavikws.ItemChoiceType.Cpf;
                        tomadordest.IdentificacaoTomador.CpfCnpj.Item = tomadororig.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    tomadordest.IdentificacaoTomador.InscricaoMunicipal = tomadororig.IdentificacaoTomador.InscricaoMunicipal;
                }

                tomadordest.RazaoSocial = tomadororig.RazaoSocial;

                // For ExigibilidadeISS 4, the complement's country code, when set, replaces the
                // value chosen above. This step must stay after the earlier assignment, or that
                // assignment would overwrite it.
                if (servicoorig.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                        servicodest.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                }

                if (tomadororig.Endereco != null)
                {
                    tomadordest.Endereco = new nfse_beldavikws.tcEndereco();
                    tomadordest.Endereco.Endereco = tomadororig.Endereco.Endereco;
                    tomadordest.Endereco.Numero = tomadororig.Endereco.Numero;
                    tomadordest.Endereco.Complemento = tomadororig.Endereco.Complemento;
                    tomadordest.Endereco.Bairro = tomadororig.Endereco.Bairro;
                    tomadordest.Endereco.CodigoMunicipioSpecified = tomadororig.Endereco.CodigoMunicipioSpecified;
                    tomadordest.Endereco.CodigoMunicipio = tomadororig.Endereco.CodigoMunicipio;
                    // UfSpecified is set only for a non-empty Uf, so an empty or missing Uf is left
                    // out of the XML even though SelecionaUF maps it to DF.
                    if (tomadororig.Endereco.Uf != null && tomadororig.Endereco.Uf != "")
                        tomadordest.Endereco.UfSpecified = true;
                    tomadordest.Endereco.Uf = SelecionaUF(tomadororig.Endereco.Uf ?? "");
                    tomadordest.Endereco.Cep = tomadororig.Endereco.Cep;
                }
                if (tomadororig.Contato != null)
                {
                    tomadordest.Contato = new nfse_beldavikws.tcContato();
                    tomadordest.Contato.Telefone = tomadororig.Contato.Telefone;
                    tomadordest.Contato.Email = tomadororig.Contato.Email;
                }

                // No intermediary is sent for any RPS.
                infdest.Intermediario = null;


            }
            return dest;
        }

        /// <summary>
        /// Picks the conversion from the runtime type of the choice held in orig.Item: a plain
        /// message list, a per-RPS message list, or the list of issued NFS-e. A null Item throws
        /// NullReferenceException at GetType, which the operation's catch turns into E99.
        /// </summary>
        private nfsetipos.EnviarLoteRpsSincronoResposta ConverteEnviarLoteRpsSincronoResposta(nfse_beldavikws.EnviarLoteRpsSincronoResposta orig)
        {
            nfsetipos.EnviarLoteRpsSincronoResposta dest = new nfsetipos.EnviarLoteRpsSincronoResposta();
            dest.Item = new object[1];

            if (orig.Item.GetType() == typeof(nfse_beldavikws.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_beldavikws.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_beldavikws.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_beldavikws.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_beldavikws.EnviarLoteRpsSincronoRespostaListaNfse))
            {
                // The synchronous NFS-e list is stored in the integrator's
                // ConsultarLoteRpsRespostaListaNfse type. Only CompNfse[0] is converted, so a lot
                // that issued several notes reports the first one.
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfse_beldavikws.EnviarLoteRpsSincronoRespostaListaNfse respOrig = (nfse_beldavikws.EnviarLoteRpsSincronoRespostaListaNfse)orig.Item;

                nfse_beldavikws.tcInfNfse nfseOrig = respOrig.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcCompNfse[] listarespDest = new nfsetipos.tcCompNfse[1];
                listarespDest[0] = new nfsetipos.tcCompNfse();
                listarespDest[0].Nfse = new nfsetipos.tcNfse();
                listarespDest[0].Nfse.versao = VERSAO_ABRASF;
                listarespDest[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfsetipos.tcInfNfse nfseDest = listarespDest[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listarespDest;
            }
            return dest;
        }

        /// <summary>
        /// Walks the choice arrays Items and ItemsElementName together; the name at index i says
        /// how to read Items[i]. Lot number, receipt date and protocol are copied as they are,
        /// while a message list is converted into a new nfsetipos list. Both destination arrays are
        /// sized from orig.Items, so ItemsElementName must hold at least as many entries.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_beldavikws.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new Object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_beldavikws.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_beldavikws.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_beldavikws.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    protocolo = (string)orig.Items[i];//armazena para consultar posteriormente
                }
                else if (orig.ItemsElementName[i] == nfse_beldavikws.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetorno((nfse_beldavikws.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }
            return dest;
        }

        /// <summary>
        /// Copies the provider and the protocol from the integrator's query into the service's lot
        /// query.
        /// </summary>
        public nfse_beldavikws.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_beldavikws.ConsultarLoteRpsEnvio dest = new nfse_beldavikws.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_beldavikws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_beldavikws.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_beldavikws.ItemChoiceType.Cnpj : nfse_beldavikws.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;

            return dest;
        }

        /// <summary>
        /// Situacao is copied first. Item then selects between messages, per-RPS messages and the
        /// NFS-e list; from that list only the first CompNfse is converted, with versao "2.00".
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_beldavikws.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;
            if (orig.Item.GetType() == typeof(nfse_beldavikws.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_beldavikws.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_beldavikws.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_beldavikws.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_beldavikws.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfsetipos.tcCompNfse[] listarespDest = new nfsetipos.tcCompNfse[1];
                listarespDest[0] = new nfsetipos.tcCompNfse();
                nfse_beldavikws.ConsultarLoteRpsRespostaListaNfse respOrig = (nfse_beldavikws.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                listarespDest[0].Nfse = new nfsetipos.tcNfse();
                listarespDest[0].Nfse.versao = "2.00";
                listarespDest[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_beldavikws.tcInfNfse nfseOrig = respOrig.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = listarespDest[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listarespDest;
            }
            return dest;
        }

        /// <summary>
        /// Identifies the NFS-e to look up by its provider plus the RPS number, series and type.
        /// </summary>
        public nfse_beldavikws.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_beldavikws.ConsultarNfseRpsEnvio dest = new nfse_beldavikws.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_beldavikws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_beldavikws.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_beldavikws.ItemChoiceType.Cnpj : nfse_beldavikws.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;

            dest.IdentificacaoRps = new nfse_beldavikws.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Maps the service's typed reply, in which Item is either a message list or a single
        /// CompNfse. In this reply Nfse.versao is left unset, unlike in the list replies.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_beldavikws.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_beldavikws.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_beldavikws.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_beldavikws.tcCompNfse))
            {
                nfsetipos.tcCompNfse listarespDest = new nfsetipos.tcCompNfse();
                listarespDest.Nfse = new nfsetipos.tcNfse();
                listarespDest.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_beldavikws.tcInfNfse nfseOrig = ((nfse_beldavikws.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = listarespDest.Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                dest.Item = listarespDest;
            }
            return dest;
        }

        /// <summary>
        /// Builds the range query from the provider, the first and last NFS-e numbers, and the page
        /// number.
        /// </summary>
        public nfse_beldavikws.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            nfse_beldavikws.ConsultarNfseFaixaEnvio dest = new nfse_beldavikws.ConsultarNfseFaixaEnvio();

            dest.Prestador = new nfse_beldavikws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_beldavikws.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_beldavikws.ItemChoiceType.Cnpj : nfse_beldavikws.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;

            dest.Faixa = new nfse_beldavikws.ConsultarNfseFaixaEnvioFaixa();
            // The configurator option formataNumero, looked up by provider CNPJ, decides how the
            // numbers go out. Only the exact value "nao" keeps them as they are; any other value
            // passes each one through FormataNumero, which cuts the first four characters from
            // numbers longer than nine.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(dest.Prestador.CpfCnpj.Item, "formataNumero") == "nao")
            {
                dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
                dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            }
            else
            {
                dest.Faixa.NumeroNfseInicial = FormataNumero(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
                dest.Faixa.NumeroNfseFinal = FormataNumero(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);
            }
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;

            return dest;
        }

        /// <summary>
        /// Typed counterpart of ConverteConsultarNfseFaixaRespostaOrig. Like the lot reply, it
        /// converts only CompNfse[0] and writes versao "2.00".
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_beldavikws.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            if (orig.Item.GetType() == typeof(nfse_beldavikws.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_beldavikws.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_beldavikws.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] listarespDest = new nfsetipos.tcCompNfse[1];
                listarespDest[0] = new nfsetipos.tcCompNfse();
                nfse_beldavikws.ConsultarNfseFaixaRespostaListaNfse respOrig = (nfse_beldavikws.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                listarespDest[0].Nfse = new nfsetipos.tcNfse();
                listarespDest[0].Nfse.versao = "2.00";
                listarespDest[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_beldavikws.tcInfNfse nfseOrig = respOrig.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = listarespDest[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = listarespDest;
            }
            return dest;
        }

        /// <summary>
        /// Builds the cancellation request. The NFS-e number follows the same formataNumero rule as
        /// the range query.
        /// </summary>
        public nfse_beldavikws.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            nfse_beldavikws.CancelarNfseEnvio dest = new nfse_beldavikws.CancelarNfseEnvio();

            dest.Pedido = new nfse_beldavikws.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_beldavikws.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_beldavikws.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_beldavikws.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_beldavikws.ItemChoiceType.Cnpj : nfse_beldavikws.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "formataNumero") == "nao")
                dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            else
                dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FormataNumero(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // Setting the flag makes XmlSerializer write CodigoCancelamento even when it holds its
            // default value.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }

        /// <summary>
        /// Typed counterpart of TrataRespostaCancelarNfse. A message list is converted; a
        /// tcCancelamentoNfse becomes a one-element array holding its confirmation, with versao
        /// 2.03 and the document number marked as Cnpj.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_beldavikws.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(nfse_beldavikws.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_beldavikws.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_beldavikws.tcCancelamentoNfse))
            {
                nfsetipos.tcCancelamentoNfse[] canc = new nfsetipos.tcCancelamentoNfse[1];

                canc[0] = new nfsetipos.tcCancelamentoNfse();
                canc[0].versao = VERSAO_ABRASF;
                nfsetipos.tcConfirmacaoCancelamento confDest = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_beldavikws.tcConfirmacaoCancelamento confOrg = ((nfse_beldavikws.tcCancelamentoNfse)orig.Item).Confirmacao;
                confDest.Pedido = new nfsetipos.tcPedidoCancelamento();
                confDest.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                confDest.Pedido.InfPedidoCancelamento.Id = confOrg.Pedido.InfPedidoCancelamento.Id;
                confDest.Pedido.InfPedidoCancelamento.CodigoCancelamento = confOrg.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                confDest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = confOrg.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = confOrg.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = confOrg.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = confOrg.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                confDest.DataHora = confOrg.DataHora;

                canc[0].Confirmacao = confDest;
                dest.Item = canc;
            }
            return dest;
        }

        private void montaMensagemRetorno(XmlNodeList listadeerros, out string msgRetorno)
        {
            msgRetorno = "";
            String Codigo = "";
            String Mensagem = "";
            String Correcao = "";
            foreach (XmlNode item in listadeerros)
            {
                Codigo = item.ChildNodes.Item(0) != null ? item.ChildNodes.Item(0).InnerText : "";
                Mensagem = item.ChildNodes.Item(1) != null ? item.ChildNodes.Item(1).InnerText : "";
                Correcao = item.ChildNodes.Item(2) != null ? item.ChildNodes.Item(2).InnerText : "";
                if (Codigo.Trim().Equals(""))
                    Codigo = "E99";
                if (Mensagem.Trim().Equals(""))
                    Mensagem = "Não foi retornada mensagem de retorno!";
                if (Correcao.Trim().Equals(""))
                    Correcao = "Verficar erro encontrado!";

                msgRetorno = msgRetorno + "<MensagemRetorno><Codigo>" + Codigo +
                    "</Codigo><Mensagem>" + Mensagem + "</Mensagem><Correcao>" + Correcao +
                    "</Correcao></MensagemRetorno>";
            }
        }

        /// <summary>
        /// When the source has no messages, dest.MensagemRetorno is left as it was. Otherwise each
        /// message's Codigo, Mensagem and Correcao are copied one for one into a new array of the
        /// same length.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_beldavikws.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        private void ConverteListaMensagemRetorno(XmlNodeList listadeerros, out string msgRetorno)
        {
            msgRetorno = "";
            String Codigo = "";
            String Mensagem = "";
            String Correcao = "";
            foreach (XmlNode item in listadeerros)
            {
                Codigo = item.ChildNodes.Item(0) != null ? item.ChildNodes.Item(0).InnerText : "";
                Mensagem = item.ChildNodes.Item(1) != null ? item.ChildNodes.Item(1).InnerText : "";
                Correcao = item.ChildNodes.Item(2) != null ? item.ChildNodes.Item(2).InnerText : "";
                if (Codigo.Trim().Equals(""))
                    Codigo = "E99";
                if (Mensagem.Trim().Equals(""))
                    Mensagem = "Não foi retornada mensagem de retorno!";
                if (Correcao.Trim().Equals(""))
                    Correcao = "Verficar erro encontrado!";

                msgRetorno = msgRetorno + "<MensagemRetorno><Codigo>" + Codigo +
                    "</Codigo><Mensagem>" + Mensagem + "</Mensagem><Correcao>" + Correcao +
                    "</Correcao></MensagemRetorno>";
            }
        }


        /// <summary>
        /// Per-RPS variant: each message also carries the RPS number, series and type, and there is
        /// no Correcao to copy. A message without IdentificacaoRps throws NullReferenceException.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_beldavikws.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Copies one issued NFS-e from the service's types into the integrator's, filling nfseDest
        /// in place. NfseSubstituida, OutrasInformacoes, Intermediario and ConstrucaoCivil are
        /// cleared, and optional blocks are copied only when the source has them. PrestadorServico
        /// itself must be present, because its Endereco is read without a null check.
        /// </summary>
        private void ConverteNfse(nfse_beldavikws.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }

            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                // ToString gives the enum member name, so tsUf.SP becomes "SP". A Uf the city left
                // out stays null.
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.UfSpecified ? nfseOrig.PrestadorServico.Endereco.Uf.ToString() : null;
                if (nfseOrig.PrestadorServico.Endereco.CodigoPais != null)
                {
                    // The source country code is a string and the destination an int, so "1058"
                    // becomes 1058. A non-numeric code throws FormatException out of the
                    // conversion.
                    nfseDest.EnderecoPrestadorServico.CodigoPais = Int32.Parse(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                    nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = true;
                }
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                // OrgaoGerador.Uf is written as the enum member name, with no Specified flag
                // consulted.
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf.ToString();
            }

            if (nfseOrig.DeclaracaoPrestacaoServico != null)
            {
                nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
                nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
                nfsetipos.tcInfDeclaracaoPrestacaoServico infdest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
                nfse_beldavikws.tcInfDeclaracaoPrestacaoServico infsorig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

                infdest.Rps = new nfsetipos.tcInfRps();
                infdest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infdest.Rps.IdentificacaoRps.Numero = infsorig.Rps.IdentificacaoRps.Numero;
                infdest.Rps.IdentificacaoRps.Serie = infsorig.Rps.IdentificacaoRps.Serie;
                infdest.Rps.IdentificacaoRps.Tipo = infsorig.Rps.IdentificacaoRps.Tipo;
                infdest.Rps.DataEmissao = infsorig.Rps.DataEmissao;
                // Status is set to 1 and RpsSubstituido to null whatever the reply held.
                infdest.Rps.Status = 1;
                infdest.Rps.RpsSubstituido = null;
                infdest.Competencia = infsorig.Competencia;

                if (infsorig.Servico != null)
                {
                    infdest.Servico = new nfsetipos.tcDadosServico();
                    nfse_beldavikws.tcDadosServico servicoorig = infsorig.Servico;
                    nfsetipos.tcDadosServico servicodest = infdest.Servico;

                    // Values are copied only when present; without them Servico.Valores stays null
                    // while the other service fields are still copied.
                    if (servicoorig.Valores != null)
                    {
                        infdest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                        nfse_beldavikws.tcValoresDeclaracaoServico valorOrig = servicoorig.Valores;
                        nfsetipos.tcValoresDeclaracaoServico valorDest = servicodest.Valores;

                        valorDest.ValorServicos = valorOrig.ValorServicos;
                        valorDest.ValorDeducoesSpecified = valorOrig.ValorDeducoesSpecified;
                        valorDest.ValorDeducoes = valorOrig.ValorDeducoes;
                        valorDest.ValorPisSpecified = valorOrig.ValorPisSpecified;
                        valorDest.ValorPis = valorOrig.ValorPis;
                        valorDest.ValorCofinsSpecified = valorOrig.ValorCofinsSpecified;
                        valorDest.ValorCofins = valorOrig.ValorCofins;
                        valorDest.ValorInssSpecified = valorOrig.ValorInssSpecified;
                        valorDest.ValorInss = valorOrig.ValorInss;
                        valorDest.ValorIrSpecified = valorOrig.ValorIrSpecified;
                        valorDest.ValorIr = valorOrig.ValorIr;
                        valorDest.ValorCsllSpecified = valorOrig.ValorCsllSpecified;
                        valorDest.ValorCsll = valorOrig.ValorCsll;
                        valorDest.OutrasRetencoesSpecified = valorOrig.OutrasRetencoesSpecified;
                        valorDest.OutrasRetencoes = valorOrig.OutrasRetencoes;
                        valorDest.ValorIssSpecified = valorOrig.ValorIssSpecified;
                        valorDest.ValorIss = valorOrig.ValorIss;
                        valorDest.AliquotaSpecified = valorOrig.AliquotaSpecified;
                        valorDest.Aliquota = valorOrig.Aliquota;
                        valorDest.DescontoIncondicionadoSpecified = valorOrig.DescontoIncondicionadoSpecified;
                        valorDest.DescontoIncondicionado = valorOrig.DescontoIncondicionado;
                        valorDest.DescontoCondicionadoSpecified = valorOrig.DescontoCondicionadoSpecified;
                        valorDest.DescontoCondicionado = valorOrig.DescontoCondicionado;
                    }


                    servicodest.IssRetido = servicoorig.IssRetido;
                    servicodest.ResponsavelRetencaoSpecified = servicoorig.ResponsavelRetencaoSpecified;
                    servicodest.ResponsavelRetencao = servicoorig.ResponsavelRetencao;
                    // ToString gives the enum member name, for example Item1401. The dotted form
                    // that RetornaItemLista takes as input is not restored.
                    servicodest.ItemListaServico = servicoorig.ItemListaServico.ToString();
                    servicodest.CodigoCnaeSpecified = servicoorig.CodigoCnaeSpecified;
                    servicodest.CodigoCnae = servicoorig.CodigoCnae;
                    servicodest.CodigoTributacaoMunicipio = servicoorig.CodigoTributacaoMunicipio;
                    servicodest.Discriminacao = servicoorig.Discriminacao;
                    servicodest.CodigoMunicipio = servicoorig.CodigoMunicipio;
                    servicodest.CodigoPais = servicoorig.CodigoPais;
                    servicodest.ExigibilidadeISS = servicoorig.ExigibilidadeISS;
                    servicodest.MunicipioIncidenciaSpecified = servicoorig.MunicipioIncidenciaSpecified;
                    servicodest.MunicipioIncidencia = servicoorig.MunicipioIncidencia;
                    servicodest.NumeroProcesso = servicoorig.NumeroProcesso;
                }

                if (infsorig.Prestador != null)
                {
                    infdest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                    infdest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // The provider's document is marked as Cnpj in every case.
                    infdest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                    infdest.Prestador.CpfCnpj.Item = infsorig.Prestador.CpfCnpj.Item;
                    infdest.Prestador.InscricaoMunicipal = infsorig.Prestador.InscricaoMunicipal;
                }

                if (infsorig.Tomador != null)
                {
                    infdest.Tomador = new nfsetipos.tcDadosTomador();

                    // IdentificacaoTomador and its CpfCnpj are copied only when the city returned
                    // them, as they are sent.
                    if (infsorig.Tomador.IdentificacaoTomador != null)
                    {
                        infdest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                        if (infsorig.Tomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            infdest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            infdest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (infsorig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_beldavikws.ItemChoiceType.Cnpj) ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                            infdest.Tomador.IdentificacaoTomador.CpfCnpj.Item = infsorig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        infdest.Tomador.IdentificacaoTomador.InscricaoMunicipal = infsorig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    infdest.Tomador.RazaoSocial = infsorig.Tomador.RazaoSocial;

                    if (infsorig.Tomador.Endereco != null)
                    {
                        infdest.Tomador.Endereco = new nfsetipos.tcEndereco();
                        infdest.Tomador.Endereco.Endereco = infsorig.Tomador.Endereco.Endereco;
                        infdest.Tomador.Endereco.Numero = infsorig.Tomador.Endereco.Numero;
                        infdest.Tomador.Endereco.Complemento = infsorig.Tomador.Endereco.Complemento;
                        infdest.Tomador.Endereco.Bairro = infsorig.Tomador.Endereco.Bairro;
                        infdest.Tomador.Endereco.CodigoMunicipioSpecified = infsorig.Tomador.Endereco.CodigoMunicipioSpecified;
                        infdest.Tomador.Endereco.CodigoMunicipio = infsorig.Tomador.Endereco.CodigoMunicipio;
                        infdest.Tomador.Endereco.Uf = infsorig.Tomador.Endereco.UfSpecified ? infsorig.Tomador.Endereco.Uf.ToString() : null;
                        if (infsorig.Tomador.Endereco.CodigoPais != null)
                        {
                            infdest.Tomador.Endereco.CodigoPais = Int32.Parse(infsorig.Tomador.Endereco.CodigoPais);
                            infdest.Tomador.Endereco.CodigoPaisSpecified = true;
                        }
                        infdest.Tomador.Endereco.Cep = infsorig.Tomador.Endereco.Cep;
                    }

                    if (infsorig.Tomador.Contato != null)
                    {
                        infdest.Tomador.Contato = new nfsetipos.tcContato();
                        infdest.Tomador.Contato.Email = infsorig.Tomador.Contato.Email;
                        infdest.Tomador.Contato.Telefone = infsorig.Tomador.Contato.Telefone;
                    }
                }

                infdest.Intermediario = null;
                infdest.ConstrucaoCivil = null;

                infdest.RegimeEspecialTributacaoSpecified = infsorig.RegimeEspecialTributacaoSpecified;
                infdest.RegimeEspecialTributacao = infsorig.RegimeEspecialTributacao;
                infdest.OptanteSimplesNacional = infsorig.OptanteSimplesNacional;
                infdest.IncentivoFiscal = infsorig.IncentivoFiscal;
            }



        }

        /// <summary>
        /// Turns a dotted service code into an enum member name by prefixing Item and removing
        /// every dot. For example "14.01" becomes "Item1401", while "7.02" becomes "Item702", a
        /// different name from the "Item0702" that "07.02" gives. A null itemlista throws
        /// NullReferenceException at Replace.
        /// </summary>
        public nfse_beldavikws.tsItemListaServico RetornaItemLista(string itemlista) //retorna item lista serviço
        {
            itemlista = "Item" + itemlista.Replace(".", "");

            nfse_beldavikws.tsItemListaServico itenLista;

            if (Enum.TryParse(itemlista, out itenLista))
            {
                return itenLista;
            }
            else
            {
                // The interpolation writes the fallback member's name into the log line.
                nfsecomum.Log.WriteLine($"[RetornaItemLista]Retornado valor default {nfse_beldavikws.tsItemListaServico.Item0101}");
                return nfse_beldavikws.tsItemListaServico.Item0101;
            }

        }

        /// <summary>
        /// Maps a two-letter state abbreviation, in any letter case, to tsUf by testing each one in
        /// turn. Text that matches none, including an empty string, falls to DF. A null argument
        /// throws at ToUpper, which is why the lot conversion passes an empty string instead.
        /// </summary>
        public nfse_beldavikws.tsUf SelecionaUF(string estado) //retorna estado
        {
            if (estado.ToUpper().Equals("AC"))
            {
                return nfse_beldavikws.tsUf.AC;
            }
            if (estado.ToUpper().Equals("AL"))
            {
                return nfse_beldavikws.tsUf.AL;
            }
            if (estado.ToUpper().Equals("AM"))
            {
                return nfse_beldavikws.tsUf.AM;
            }
            if (estado.ToUpper().Equals("AP"))
            {
                return nfse_beldavikws.tsUf.AP;
            }
            if (estado.ToUpper().Equals("BA"))
            {
                return nfse_beldavikws.tsUf.BA;
            }
            if (estado.ToUpper().Equals("CE"))
            {
                return nfse_beldavikws.tsUf.CE;
            }
            if (estado.ToUpper().Equals("DF"))
            {
                return nfse_beldavikws.tsUf.DF;
            }
            if (estado.ToUpper().Equals("ES"))
            {
                return nfse_beldavikws.tsUf.ES;
            }
            if (estado.ToUpper().Equals("GO"))
            {
                return nfse_beldavikws.tsUf.GO;
            }
            if (estado.ToUpper().Equals("MA"))
            {
                return nfse_beldavikws.tsUf.MA;
            }
            if (estado.ToUpper().Equals("MG"))
            {
                return nfse_beldavikws.tsUf.MG;
            }
            if (estado.ToUpper().Equals("MS"))
            {
                return nfse_beldavikws.tsUf.MS;
            }
            if (estado.ToUpper().Equals("MT"))
            {
                return nfse_beldavikws.tsUf.MT;
            }
            if (estado.ToUpper().Equals("PA"))
            {
                return nfse_beldavikws.tsUf.PA;
            }
            if (estado.ToUpper().Equals("PB"))
            {
                return nfse_beldavikws.tsUf.PB;
            }
            if (estado.ToUpper().Equals("PE"))
            {
                return nfse_beldavikws.tsUf.PE;
            }
            if (estado.ToUpper().Equals("PI"))
            {
                return nfse_beldavikws.tsUf.PI;
            }
            if (estado.ToUpper().Equals("PR"))
            {
                return nfse_beldavikws.tsUf.PR;
            }
            if (estado.ToUpper().Equals("RJ"))
            {
                return nfse_beldavikws.tsUf.RJ;
            }
            if (estado.ToUpper().Equals("RN"))
            {
                return nfse_beldavikws.tsUf.RN;
            }
            if (estado.ToUpper().Equals("RO"))
            {
                return nfse_beldavikws.tsUf.RO;
            }
            if (estado.ToUpper().Equals("RR"))
            {
                return nfse_beldavikws.tsUf.RR;
            }
            if (estado.ToUpper().Equals("RS"))
            {
                return nfse_beldavikws.tsUf.RS;
            }
            if (estado.ToUpper().Equals("SC"))
            {
                return nfse_beldavikws.tsUf.SC;
            }
            if (estado.ToUpper().Equals("SE"))
            {
                return nfse_beldavikws.tsUf.SE;
            }
            if (estado.ToUpper().Equals("SP"))
            {
                return nfse_beldavikws.tsUf.SP;
            }
            if (estado.ToUpper().Equals("TO"))
            {
                return nfse_beldavikws.tsUf.TO;
            }
            else
            {
                return nfse_beldavikws.tsUf.DF;
            }
        }

        /// <summary>
        /// Numbers longer than nine characters lose their first four: "1234000015" (ten characters)
        /// becomes "000015". Nine characters or fewer pass unchanged, and a null number throws
        /// NullReferenceException.
        /// </summary>
        private string FormataNumero(string psnumero)
        {
            if (psnumero.Length > 9)
            {
                return psnumero.Substring(4);
            }
            else
            {
                return psnumero;
            }
        }

        private string MontaCompNfse(string respPrefeitura, string cnpj, string rpsSerie)
        {
            XmlDocument xmlResposta = new XmlDocument();
            xmlResposta.XmlResolver = null;
            xmlResposta.LoadXml(respPrefeitura);
            string numeroNota = "";
            XmlNodeList nNumeroNota = xmlResposta.GetElementsByTagName("Numero", "*");
            numeroNota = nNumeroNota[0].InnerText;

            XmlNodeList nIdentificacaoRps = xmlResposta.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList nDadosRps = xmlResposta.GetElementsByTagName("InfDeclaracaoPrestacaoServico");
            string NumeroRps = nIdentificacaoRps[0].ChildNodes[0].InnerText;
            string Serie = nIdentificacaoRps[0].ChildNodes[1].InnerText;
            if (Serie.Equals("") || Serie == null) Serie = rpsSerie;
            XmlNodeList nDataEmissao = xmlResposta.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList nCodigoVerificacao = xmlResposta.GetElementsByTagName("CodigoVerificacao", "*");
            string TipoRps = nIdentificacaoRps[0].ChildNodes[2].InnerText;
            string DataCompetencia = nDadosRps[0].ChildNodes[1].InnerText;
            string DataNota = nDataEmissao[0].InnerText;
            nfsecomum.Log.WriteLine(DataNota);

            ///Caso DataNota Já contenha T00:00:00 conforme validação da Prefeitura, mantém o valor recebido;
            if (!DataNota.Contains("T00:00:00"))
            {
                ///Caso DataNota venha apenas com a data de emissão YYYY-MM-DD, acrescenta T00:00:00;
                if (DataNota.Contains("-"))
                {
                    DataNota += "T00:00:00";
                }
                ///Caso DataNota não contenha o caracter "-" indicando que não veio no formato YYYY-MM-DD
                else
                {
                    DataNota = FormataDataRetorno(DataNota.Substring(0,10).Replace("00:00:00",DataNota.Substring(10).Replace(" ","")));
                }
            }

            return "<CompNfse><Nfse><InfNfse><Numero>" + numeroNota + "</Numero>" +
                   "<CodigoVerificacao>" + nCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                   "<DataEmissao>" + DataNota + "</DataEmissao>" +
                   "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + NumeroRps + "</Numero>" +
                   "<Serie>" + Serie + "</Serie>" +
                   "<Tipo>" + TipoRps + "</Tipo></IdentificacaoRps>" +
                   "<DataEmissao>" + FormataDataRetorno(DataCompetencia) + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + FormataDataRetorno(DataCompetencia) + "</Competencia>" +
                   "<OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                   "</InfNfse></Nfse></CompNfse>";
        }

        private string FormataDataRetorno(string data)
        {
            //Caso data não contenha hifen "-", converte data
            if (!data.Contains("-"))
            {
                //Converter a data recebida em formato correto;
                DateTime datahora = DateTime.ParseExact(data, "dd/MM/yyyy", CultureInfo.InvariantCulture);

                if (datahora.ToString().Contains("aaaa"))
                {
                    return data.Substring(6, 4) + "-" + data.Substring(3, 2) + "-" + data.Substring(0, 2) + "T00:00:00";
                }
                else
                {
                    return datahora.ToString("yyyy-MM-ddTHH:mm:ss");
                }
            }
            else
            {
                return data;
            }
        }
        /// <summary>
        /// Posts one SOAP 1.1 request and returns the raw response body. It returns an empty string
        /// when GetResponse or the reading of the reply fails with a WebException.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string xml)
        {
            // The payload goes as text in a CDATA section inside an xml element under the
            // operation element, not as child elements. GetReturn unwraps a matching text form in
            // the reply when a return element is present.
            string soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">" +
                          "<soapenv:Header/><soapenv:Body><nfse:" + operacao + ">" +
                          "<xml><![CDATA[" + xml + "]]></xml>" +
                          "</nfse:" + operacao + ">" +
                          "</soapenv:Body></soapenv:Envelope>";

            nfsecomum.Log.WriteLine("URL DO SOAP: " + url);
            nfsecomum.Log.WriteLine("SOAP Enviado\r\n" + soap);

            // ServicePointManager settings are static and apply to the whole process. TLS 1.2 is
            // set before the request is created and again before the response is read.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            // Only https URLs get the client certificate and the ValidaCertificado callback; an
            // http URL is posted without either.
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                request.ClientCertificates.Add(certificado);
            }

            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // An empty SOAPAction header is sent, so the operation is named only by the body
            // element.
            request.Headers.Add("SOAPAction", "");

            UTF8Encoding encoding = new UTF8Encoding();
            byte[] bytes = encoding.GetBytes(soap);
            request.ContentLength = bytes.Length;

            // Writing the body sits outside the try, so a connection failure here propagates to
            // the operation's catch. Failures during GetResponse are logged and turned into the
            // empty return instead.
            Stream stream = request.GetRequestStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();

            string responsePrefeitura = "";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // HttpWebRequest throws WebException for HTTP error statuses such as 500, so an
                // error body is not read. The caller receives "" and GetReturn then throws on it.
                WebResponse response = request.GetResponse();

                StreamReader reader = new StreamReader(response.GetResponseStream());
                responsePrefeitura = reader.ReadToEnd();
                reader.Close();
            }
            catch (System.Net.WebException e)
            {
                nfsecomum.Log.WriteLine("WebException: " + e.Message);

            }

            return responsePrefeitura;
        }


        /// <summary>
        /// Builds the integrator's ConsultarNfseRpsResposta text from the unwrapped reply without
        /// deserializing it. The presence of any element named Numero, in any namespace, marks a
        /// found NFS-e; otherwise the reply is treated as a list of errors. Exceptions inside are
        /// logged and answered with a fixed E99 message.
        /// </summary>
        public string ConverteConsultarNfseRpsRespostaOrig(string respPref, nfsetipos.BeltaroConsultarNfseRpsEnvio envio)
        {
            string respfinal = "";
            try
            {
                XmlDocument xmlResposta = new XmlDocument();
                xmlResposta.XmlResolver = null;
                XmlNodeList nlitens = null;

                // On a parse failure a second attempt is made with an XML declaration in front of
                // the text. If that also fails, the outer catch answers E99.
                try { xmlResposta.LoadXml(respPref); }
                catch
                {
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    xmlResposta.LoadXml(respPref);
                }

                nlitens = xmlResposta.GetElementsByTagName("Numero", "*");

                if (nlitens != null && nlitens.Count > 0)
                {
                    // The found note is wrapped under ConsultarNfseRpsResposta with a UTF-8
                    // declaration. MontaCompNfse uses the provider CNPJ to look up its number
                    // options.
                    respfinal = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE +
                        "\">" + MontaCompNfse(respPref, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else//erro na consulta
                {
                    // Each MensagemRetorno is read by position: first child as Codigo, second as
                    // Mensagem, and any Correcao is dropped. An entry with fewer than two children
                    // makes Item(1) null and throws into the catch; no MensagemRetorno at all
                    // gives an empty ListaMensagemRetorno.
                    XmlNodeList listadeerros = xmlResposta.GetElementsByTagName("MensagemRetorno", "*");

                    string msgRetorno = "";
                    foreach (XmlNode item in listadeerros)
                    {
                        msgRetorno = msgRetorno + "<MensagemRetorno><Codigo>" + item.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + item.ChildNodes.Item(1).InnerText +
                                   "</Mensagem></MensagemRetorno>";
                    }

                    respfinal = "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + msgRetorno +
                               "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2(catch): " + e.Message);
                respfinal = "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_tinusws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }

            return respfinal;
        }


        /// <summary>
        /// Assembles one CompNfse as text from loose lookups in the reply, each taking the first
        /// matching element in document order. Numero, CodigoVerificacao and DataEmissao must
        /// exist, or the [0] access throws to the caller's catch. Parts the reply lacks get fixed
        /// values: Serie X, RPS number 0, type 1; Status is written as 1 and IncentivoFiscal as 2
        /// in every case.
        /// </summary>
        public static string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument xmlResposta = new XmlDocument();
            xmlResposta.XmlResolver = null;
            xmlResposta.LoadXml(respPrefeitura);

            XmlNodeList nlNumeroNota = xmlResposta.GetElementsByTagName("Numero", "*");
            XmlNodeList nlCodigoVerificacao = xmlResposta.GetElementsByTagName("CodigoVerificacao", "*");
            // Without a namespace argument these two lookups match the element's qualified name. A
            // prefixed IdentificacaoRps or DataEmissao is therefore not found, unlike the lookups
            // that pass "*".
            XmlNodeList nlIdentificacaoRps = xmlResposta.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList nlDataEmissao = xmlResposta.GetElementsByTagName("DataEmissao");

            XmlNodeList nlOptanteSimplesNacional = xmlResposta.GetElementsByTagName("OptanteSimplesNacional", "*");


            string numeroRps = "";
            string serieRps = "";
            string tipoRps = "";

            if (nlIdentificacaoRps[0] != null)
            {
                // Children are matched by exact Name, so the RPS number, series and type are
                // picked up whatever their order inside IdentificacaoRps.
                for (var i = 0; i < nlIdentificacaoRps[0].ChildNodes.Count; i++)
                {
                    if (nlIdentificacaoRps[0].ChildNodes[i].Name == "Numero")
                    {
                        numeroRps = nlIdentificacaoRps[0].ChildNodes[i].InnerText;
                    }
                    else if (nlIdentificacaoRps[0].ChildNodes[i].Name == "Serie")
                    {
                        serieRps = nlIdentificacaoRps[0].ChildNodes[i].InnerText;
                    }
                    else if (nlIdentificacaoRps[0].ChildNodes[i].Name == "Tipo")
                    {
                        tipoRps = nlIdentificacaoRps[0].ChildNodes[i].InnerText;
                    }
                }
            }

            if (serieRps == "") serieRps = "X";
            if (numeroRps == "") numeroRps = "0";
            if (tipoRps == "") tipoRps = "1";

            // Every Z in the emission date is removed, not only a trailing one.
            string nDataEmissao = nlDataEmissao[0].InnerText.Replace("Z", "");
            string numeroNota = "";


            /*
             * Para a consulta da NF não é necessária a concatenação da Unidade Gestora, na consulta é retornado essa informação e para a consulta precisa-se somente do 
             * número da nota, concatenar causa problemas na consulta.
             */
            var paramNumeroNotaPrefeitura = Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(cnpj);
            // When CarregaParamNumeroNotaPrefeitura returns false, the number goes through
            // retornaNumeroNfse; for example "987600000123" becomes "123". When it returns true,
            // the number is kept exactly as received.
            if (!paramNumeroNotaPrefeitura)
            {
                numeroNota = retornaNumeroNfse(nlNumeroNota[0].InnerText);
            }
            else
            {
                numeroNota = nlNumeroNota[0].InnerText;
            }

            var prmRetirarZerosEsquerda = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "retirarZerosEsquerda");
            // retirarZerosEsquerda is compared after trimming and lower-casing, so "Sim" or " SIM
            // " also turn it on. It strips leading zeros from the NFS-e and RPS numbers, and an
            // all-zero number becomes an empty string.
            if (prmRetirarZerosEsquerda.Trim().ToLower().Equals("sim"))
            {
                numeroNota = numeroNota.TrimStart('0');
                numeroRps = numeroRps.TrimStart('0');
            }

            // A date-only value in yyyy-MM-dd form has ten characters and gets T00:00:00 appended;
            // twelve characters or more are kept as they are. The same value fills the RPS
            // DataEmissao and the Competencia.
            if (nDataEmissao.Length < 12) nDataEmissao += "T00:00:00";

            string resposta = "<CompNfse><Nfse><InfNfse><Numero>" + numeroNota + "</Numero><CodigoVerificacao>" +
                    nlCodigoVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + nDataEmissao + "</DataEmissao>" +
                    "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numeroRps + "</Numero>" +
                    "<Serie>" + serieRps + "</Serie><Tipo>" + tipoRps + "</Tipo></IdentificacaoRps><DataEmissao>" + nDataEmissao +
                     "</DataEmissao><Status>1</Status></Rps><Competencia>" + nDataEmissao + "</Competencia>";
            resposta = resposta.Replace("Z</DataEmissao>", "</DataEmissao>");
            resposta = resposta.Replace("Z</Competencia>", "</Competencia>");

            // OptanteSimplesNacional is copied only when the reply has it.
            if (nlOptanteSimplesNacional != null && nlOptanteSimplesNacional.Count > 0)
                resposta = resposta + "<OptanteSimplesNacional>" + nlOptanteSimplesNacional[0].InnerText + "</OptanteSimplesNacional>";

            resposta = resposta + "<IncentivoFiscal>2</IncentivoFiscal>";

            resposta += "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

            return resposta;
        }

        /// <summary>
        /// Normalizes an NFS-e number to a plain integer string. A trimmed length over eleven drops
        /// the first four characters and parses the rest as long: "987600000123" gives "00000123",
        /// then "123". The result is then parsed as int; if that fails, the first character is
        /// dropped and parsing is retried, so "A123" gives "123", and a second failure throws. An
        /// empty string returns "0".
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            var retorno = 0;

            if (numeroNfse.Trim().Length > 11)
            {
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
            }

            if (numeroNfse != null && numeroNfse != "")
            {
                try
                {
                    retorno = Int32.Parse(numeroNfse);
                }
                catch
                {
                    retorno = Int32.Parse(numeroNfse.Substring(1));
                }

            }

            return retorno.ToString();
        }

        /// <summary>
        /// Unwraps a SOAP reply. When an element named return exists in any namespace, its text is
        /// parsed as the actual document; otherwise the whole reply is used. The result is that
        /// document's InnerXml, which includes an XML declaration if the text had one. An empty or
        /// malformed reply throws XmlException, which the operation's catch reports.
        /// </summary>
        private static string GetReturn(string resp)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(resp);
            var lista = doc.GetElementsByTagName("return", "*");

            XmlDocument respTratada = new XmlDocument();
            respTratada.XmlResolver = null;

            // InnerText turns the escaped markup inside return back into XML text, which is then
            // parsed as its own document.
            if (lista != null && lista.Count > 0)
                respTratada.LoadXml(lista[0].InnerText);
            else
                respTratada.LoadXml(resp);

            return respTratada.InnerXml;
        }

        /// <summary>
        /// Same shape as ConverteConsultarNfseRpsRespostaOrig, for the range query. MontaCompNfse
        /// reads only the first occurrence of each element, so ListaNfse holds one CompNfse even
        /// when the range covers several notes.
        /// </summary>
        public string ConverteConsultarNfseFaixaRespostaOrig(string respPref, nfsetipos.BeltaroConsultarNfseEnvio envio)
        {
            string respfinal = "";
            try
            {
                XmlDocument xmlResposta = new XmlDocument();
                xmlResposta.XmlResolver = null;
                XmlNodeList nlitens = null;

                try { xmlResposta.LoadXml(respPref); }
                catch
                {
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    xmlResposta.LoadXml(respPref);
                }

                nlitens = xmlResposta.GetElementsByTagName("Numero", "*");

                if (nlitens != null && nlitens.Count > 0)
                {
                    respfinal = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE +
                        "\"><ListaNfse>" + MontaCompNfse(respPref, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse>" +
                        "</ConsultarNfseFaixaResposta>";
                }
                else//erro na consulta
                {
                    // Error entries are read by position as in the RPS lookup, so an entry with
                    // fewer than two children throws into the catch below.
                    XmlNodeList listadeerros = xmlResposta.GetElementsByTagName("MensagemRetorno", "*");

                    string msgRetorno = "";
                    foreach (XmlNode item in listadeerros)
                    {
                        msgRetorno = msgRetorno + "<MensagemRetorno><Codigo>" + item.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + item.ChildNodes.Item(1).InnerText +
                                   "</Mensagem></MensagemRetorno>";
                    }

                    respfinal = "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + msgRetorno +
                    "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception e)
            {
                // The full exception text, stack trace included, goes to the log, while the reply
                // carries only the fixed E99 message.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch" + e.ToString());
                respfinal = "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_tinusws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

            return respfinal;
        }
    }
}
