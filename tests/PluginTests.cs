/*
 * Checks plugin_beldavikws through its public members, mostly with no server: converting the
 * host's nfsetipos requests into the plugin's own types, the item and UF lookups, trimming and
 * formatting note numbers, and rebuilding CompNfse answers. Per-prestador options come from
 * complementos.txt, which the constructor rewrites before every test because xUnit builds a new
 * instance for each test. The cancel test feeds fixed bodies through ComResposta to see how each
 * reply shape becomes the plugin's answer. A call to a port where nothing listens shows the E99
 * fallback.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using nfse_beldavikws;
using plugins;
using Xunit;
using static Testes.Apoio;

namespace Testes
{
    /// <summary>
    /// As regras do plugin, pelos seus membros públicos.
    /// </summary>
    public class PluginTests
    {
        // Prestadores com configuração: A numeroNotaPrefeitura, B retirarZerosEsquerda, C formataNumero.
        private const string A = "11111111000111", B = "22222222000122", C = "33333333000133";
        private readonly plugin_beldavikws plugin = new plugin_beldavikws();

        public PluginTests()
        {
            // The path is relative, so the file lands in the current directory. B's value is
            // written as " SIM " with spaces and capitals, yet MontaCompNfse_Configuracoes still
            // expects B's option to apply. C's formataNumero is "nao", and
            // FormataNumero_NaConsultaENoCancelamento expects a different number shape for C.
            File.WriteAllText("complementos.txt", A + ";numeroNotaPrefeitura;sim\n" + B + ";retirarZerosEsquerda; SIM \n" + C + ";formataNumero;nao\n");
        }

        [Fact]
        public void VersaoEURLs()
        {
            string versao = "", producao = "", homologacao = "";
            ((nfsecomum.IPluginSolucao)plugin).Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("6", versao);
            Assert.StartsWith("https://", producao);
            Assert.StartsWith("http://", homologacao);
        }

        [Fact]
        public void ConverteEnviarLoteRpsEnvio_Regras()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            // The second RPS gets a prestador of its own, while the assertion below expects the
            // converted RPS to carry 12345678000195.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = "outro";
            EnviarLoteRpsEnvio lote = plugin.ConverteEnviarLoteRpsEnvio(envio);
            tcInfDeclaracaoPrestacaoServico[] rps = Array.ConvertAll(lote.LoteRps.ListaRps, r => r.InfDeclaracaoPrestacaoServico);

            // Exigível (1): município de incidência, país 1058 sem país no complemento, Uf enviada.
            Assert.True(rps[0].Servico.MunicipioIncidenciaSpecified);
            Assert.Equal(4106902, rps[0].Servico.MunicipioIncidencia);
            Assert.Equal("1058", rps[0].Servico.CodigoPais);
            Assert.True(rps[0].Tomador.Endereco.UfSpecified);
            Assert.Equal(tsUf.SP, rps[0].Tomador.Endereco.Uf);
            Assert.Equal(tsItemListaServico.Item0107, rps[0].Servico.ItemListaServico);
            // Exportação (4): país do complemento, sem incidência, Uf vazia fora do XML, prestador do lote.
            Assert.False(rps[1].Servico.MunicipioIncidenciaSpecified);
            Assert.Equal("2496", rps[1].Servico.CodigoPais);
            Assert.False(rps[1].Tomador.Endereco.UfSpecified);
            Assert.Equal("12345678000195", rps[1].Prestador.CpfCnpj.Item);
            // ResponsavelRetencao só no XML do RPS que o tem (o primeiro).
            StringWriter xml = new StringWriter();
            new XmlSerializer(typeof(EnviarLoteRpsEnvio)).Serialize(xml, lote);
            // Splitting on the opening tag counts its occurrences: one ResponsavelRetencao gives
            // two pieces. The first piece must not yet hold the second RPS's <Numero>2</Numero>,
            // which places the element in the first RPS, and "1<" at the start of the second piece
            // means its value is 1.
            string[] partes = xml.ToString().Split(new[] { "<ResponsavelRetencao>" }, StringSplitOptions.None);
            Assert.Equal(2, partes.Length);
            Assert.DoesNotContain("<Numero>2</Numero>", partes[0]);
            Assert.StartsWith("1<", partes[1]);

            // Outra exigibilidade com país no complemento: o país do próprio serviço; 6 e 7 têm incidência.
            nfsetipos.tcDadosServico servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico;
            servico.ExigibilidadeISS = 2;
            servico.CodigoPais = "0132";
            Assert.Equal("0132", plugin.ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.CodigoPais);
            servico.ExigibilidadeISS = 7;
            Assert.True(plugin.ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified);
        }

        [Fact]
        public void RetornaItemListaESelecionaUF()
        {
            // Item codes map by their digits ("14.01" to Item1401), and an unknown code such as
            // "99.99" falls back to Item0101.
            Assert.Equal(tsItemListaServico.Item1401, plugin.RetornaItemLista("14.01"));
            Assert.Equal(tsItemListaServico.Item4001, plugin.RetornaItemLista("40.01"));
            Assert.Equal(tsItemListaServico.Item0101, plugin.RetornaItemLista("99.99"));
            // The UF lookup ignores case, and an empty or unknown state falls back to DF.
            Assert.Equal(tsUf.SC, plugin.SelecionaUF("sc"));
            Assert.Equal(tsUf.DF, plugin.SelecionaUF(""));
            Assert.Equal(tsUf.DF, plugin.SelecionaUF("XX"));
        }

        [Fact]
        public void RetornaNumeroNfse()
        {
            // A 12-digit number gives what follows its first four digits, without zeros
            // (202600000056 to 56). Shorter text loses its leading zeros and letters, and empty
            // text gives 0.
            Assert.Equal("56", plugin_beldavikws.retornaNumeroNfse("202600000056"));
            Assert.Equal("123", plugin_beldavikws.retornaNumeroNfse("00123"));
            Assert.Equal("123", plugin_beldavikws.retornaNumeroNfse("A123"));
            Assert.Equal("0", plugin_beldavikws.retornaNumeroNfse(""));
        }

        [Fact]
        public void MontaCompNfse_Configuracoes()
        {
            // A CompNfse with no namespace: note 202600000120, RPS number 007, and a DataEmissao
            // holding only a date.
            const string nota = "<CompNfse><Nfse><InfNfse><Numero>202600000120</Numero><CodigoVerificacao>ABC123456</CodigoVerificacao>" +
                "<DataEmissao>2026-12-01</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                "<Numero>007</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps></Rps></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

            string padrao = plugin_beldavikws.MontaCompNfse(nota, "12345678000195");
            // Valor takes the first Numero in document order, which is the note's and comes ahead
            // of the RPS's inside DeclaracaoPrestacaoServico.
            Assert.Equal("120", Valor(padrao, "Numero"));
            Assert.Contains("<IdentificacaoRps><Numero>007</Numero>", padrao);
            // Competencia is built from DataEmissao, with midnight added to the bare date.
            Assert.Equal("2026-12-01T00:00:00", Valor(padrao, "Competencia"));
            Assert.Equal("202600000120", Valor(plugin_beldavikws.MontaCompNfse(nota, A), "Numero"));
            string semZeros = plugin_beldavikws.MontaCompNfse(nota, B);
            // B strips the leading zeros from the RPS number (007 to 7) and still shortens the
            // note number.
            Assert.Contains("<IdentificacaoRps><Numero>7</Numero>", semZeros);
            Assert.Equal("120", Valor(semZeros, "Numero"));
        }

        [Fact]
        public void FormataNumero_NaConsultaENoCancelamento()
        {
            nfsetipos.BeltaroConsultarNfseEnvio faixa = Le<nfsetipos.BeltaroConsultarNfseEnvio>("consultarfaixa.xml");
            nfsetipos.BeltaroCancelarNfseEnvio cancelamento = Le<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar.xml");
            // A prestador absent from complementos.txt gets the number padded to eight digits.
            Assert.Equal("00000001", plugin.ConverteConsultarNfseEnvio(faixa).Faixa.NumeroNfseInicial);
            Assert.Equal("00000001", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            faixa.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item = C;
            cancelamento.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = C;
            // With C the numbers become twelve digits. This check reads NumeroNfseFinal, while the
            // default case above reads NumeroNfseInicial.
            Assert.Equal("202600000003", plugin.ConverteConsultarNfseEnvio(faixa).Faixa.NumeroNfseFinal);
            Assert.Equal("202600000001", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        }

        [Fact]
        public void CancelarNfse_FormasDaResposta()
        {
            nfsetipos.BeltaroCancelarNfseEnvio envio = Le<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar.xml");
            // The server's confirmation names Cnpj 1 and note 5. The CNPJ asserted below differs,
            // so the plugin's answer does not take it from this body.
            const string confirmacao = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento><Confirmacao><Pedido>" +
                "<InfPedidoCancelamento><IdentificacaoNfse><Numero>5</Numero><CpfCnpj><Cnpj>1</Cnpj></CpfCnpj><InscricaoMunicipal>9</InscricaoMunicipal>" +
                "<CodigoMunicipio>4106902</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
                "<DataHora>2026-12-01T10:00:00</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
            // Each call starts a one-shot listener on a free port that serves corpo, runs
            // CancelarNfse against it with null as the second argument, and returns what the
            // plugin wrote into the ref string.
            Func<string, string> cancela = corpo => ComResposta(corpo, url => { string r = ""; plugin.CancelarNfse(url, null, envio, ref r); return r; });

            // A resposta dentro de CancelarNfseResult, como texto.
            string resposta = cancela("<Envelope><Body><CancelarNfseResponse><CancelarNfseResult>" + System.Security.SecurityElement.Escape(confirmacao) +
                "</CancelarNfseResult></CancelarNfseResponse></Body></Envelope>");
            Assert.Equal("5", Valor(resposta, "Numero"));
            Assert.Equal("12345678000195", Valor(resposta, "Cnpj"));
            Assert.Equal("2026-12-01T10:00:00", Valor(resposta, "DataHora"));

            // An error list without an envelope passes its code through and yields no
            // RetCancelamento.
            resposta = cancela("<CancelarNfseResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E79</Codigo><Mensagem>Nota ja cancelada</Mensagem>" +
                "</MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>");
            Assert.Equal("E79", Valor(resposta, "Codigo"));
            Assert.Null(Valor(resposta, "RetCancelamento"));

            // Sem DataHora a confirmação não se monta: E99.
            Assert.Equal("E99", Valor(cancela(confirmacao.Replace("DataHora", "Outra")), "Codigo"));
        }

        [Fact]
        public void Operacao_SemServidor_E99()
        {
            string resposta = "";
            // PortaLivre releases the port it found, so the request fails to connect. The plugin
            // still answers with a ConsultarLoteRpsResposta carrying E99.
            plugin.ConsultarLoteRps("http://127.0.0.1:" + PortaLivre() + "/", null, Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"), ref resposta);
            Assert.StartsWith("<ConsultarLoteRpsResposta", resposta);
            Assert.Equal("E99", Valor(resposta, "Codigo"));
        }
    }
}
