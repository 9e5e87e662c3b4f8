/*
 * Runs every operation end to end, from the plugin through the IPluginSolucao interface to
 * Prefeitura.Servico over HTTP on a free local port. xUnit builds the class once per test, so each
 * test gets a stub with empty lists, and Dispose stops it afterwards. That is why the first
 * protocol is always 0000000001 and the first note is always the current year followed by
 * 00000001. Tests that query or cancel first send enviar.xml so there are notes to find.
 */
using System;
using System.Text.RegularExpressions;
using nfsetipos;
using Xunit;
using static Testes.Apoio;

namespace Testes
{
    /// <summary>
    /// Um teste por operação, do host (IPluginSolucao) ao stand-in da prefeitura, novo a cada teste.
    /// </summary>
    public class PrefeituraTests : IDisposable
    {
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_beldavikws();
        private readonly Prefeitura.Servico prefeitura;
        private readonly string url;

        public PrefeituraTests()
        {
            int porta = PortaLivre();
            // HttpListener matches any path under the stub's root prefix, so this path reaches the
            // same service.
            url = "http://127.0.0.1:" + porta + "/services/Abrasf23";
            prefeitura = new Prefeitura.Servico(porta);
            prefeitura.Inicia();
        }

        public void Dispose()
        {
            prefeitura.Para();
        }

        private string Envia(string arquivo, string numeroLote = null)
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>(arquivo);
            // A null numeroLote keeps the number from the file.
            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote = numeroLote ?? envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            string resposta = "";
            plugin.EnviarLoteRps(url, null, envio, ref resposta);
            return resposta;
        }

        [Fact]
        public void EnviarLoteRps()
        {
            string resposta = Envia("enviar.xml");
            Assert.Equal("1", Valor(resposta, "NumeroLote"));
            Assert.NotNull(Valor(resposta, "DataRecebimento"));
            Assert.Equal("0000000001", Valor(resposta, "Protocolo"));

            // Sending the same file again repeats the lot number, so the stub refuses it with E11
            // before looking at its RPS.
            Assert.Equal("E11", Valor(Envia("enviar.xml"), "Codigo"));
        }

        private string EnviaSincrono(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            plugin.EnviarLoteRpsSincrono(url, null, envio, ref resposta);
            return resposta;
        }

        [Fact]
        public void EnviarLoteRpsSincrono()
        {
            string resposta = EnviaSincrono(Le<BeltaroEnviarLoteRpsEnvio>("sincrono.xml"));
            Assert.Equal(DateTime.Now.Year + "00000001", Valor(resposta, "Numero"));
            Assert.Matches(new Regex("^[A-Za-z0-9]{9}$"), Valor(resposta, "CodigoVerificacao"));
            Assert.Equal("7.50", Valor(resposta, "ValorIss"));
            // The stub sends a PrestadorServico with an Endereco inside. The plugin is expected to
            // turn it into EnderecoPrestadorServico and drop PrestadorServico.
            Assert.Contains("<EnderecoPrestadorServico><CodigoMunicipio>4106902</CodigoMunicipio><Uf>PR</Uf>", resposta);
            Assert.Null(Valor(resposta, "PrestadorServico"));

            // As recusas da prefeitura chegam ao integrador: lote repetido (E11), RPS repetido (E10).
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("sincrono.xml");
            Assert.Equal("E11", Valor(EnviaSincrono(envio), "Codigo"));
            // A new lot number gets past E11, but the first lot already used its RPS, so the
            // answer is E10.
            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote = "3";
            Assert.Equal("E10", Valor(EnviaSincrono(envio), "Codigo"));

            // Tomador sem CpfCnpj, Uf e Cep: a nota é emitida e volta sem eles.
            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote = "4";
            tcInfDeclaracaoPrestacaoServico rps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            rps.Rps.IdentificacaoRps.Numero = "4";
            rps.Tomador.IdentificacaoTomador.CpfCnpj = null;
            rps.Tomador.Endereco.Uf = null;
            rps.Tomador.Endereco.Cep = null;
            resposta = EnviaSincrono(envio);
            Assert.Equal(DateTime.Now.Year + "00000002", Valor(resposta, "Numero"));
            Assert.Contains("<Tomador><IdentificacaoTomador /><RazaoSocial>Cliente Exemplo Ltda</RazaoSocial><Endereco><Endereco>Rua das Flores</Endereco><Numero>100</Numero><Bairro>Centro</Bairro><CodigoMunicipio>3550308</CodigoMunicipio></Endereco>", resposta);
        }

        [Fact]
        public void ConsultarLoteRps()
        {
            Envia("enviar.xml");
            // The stub still registers this lot, under protocol 0000000002, with E10 errors
            // instead of notes.
            Envia("enviar.xml", "9"); // os mesmos RPS em outro lote
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            Func<string, string> consulta = protocolo =>
            {
                envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
                string resposta = "";
                plugin.ConsultarLoteRps(url, null, envio, ref resposta);
                return resposta;
            };

            string processado = consulta("0000000001");
            // Situation 4 marks a lot with notes, 3 a lot with errors, and 1 an unknown protocol.
            Assert.Equal("4", Valor(processado, "Situacao"));
            Assert.Equal(DateTime.Now.Year + "00000001", Valor(processado, "Numero"));
            Assert.Equal("1", Valor(processado, "ResponsavelRetencao"));
            string comErro = consulta("0000000002");
            Assert.Equal("3", Valor(comErro, "Situacao"));
            Assert.Equal("E10", Valor(comErro, "Codigo"));
            Assert.Contains("<ListaMensagemRetornoLote>", comErro);
            string desconhecido = consulta("0000000099");
            Assert.Equal("1", Valor(desconhecido, "Situacao"));
            Assert.Contains("<ListaMensagemRetorno>", desconhecido);
        }

        [Fact]
        public void ConsultarNfseRps()
        {
            Envia("enviar.xml");
            BeltaroConsultarNfseRpsEnvio envio = Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            // The stub finds a note by prestador and by the joined Numero, Serie and Tipo values,
            // so RPS 2 from enviar.xml is found and number 77 is not.
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "2";
            string resposta = "";
            plugin.ConsultarNfseRps(url, null, envio, ref resposta);
            Assert.Equal("2", Valor(resposta, "Numero"));
            Assert.Contains("<IdentificacaoRps><Numero>2</Numero>", resposta);

            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "77";
            plugin.ConsultarNfseRps(url, null, envio, ref resposta);
            Assert.Equal("E13", Valor(resposta, "Codigo"));
        }

        [Fact]
        public void ConsultarNfse()
        {
            Envia("enviar.xml");
            BeltaroConsultarNfseEnvio envio = Le<BeltaroConsultarNfseEnvio>("consultarfaixa.xml");
            string resposta = "";
            plugin.ConsultarNfse(url, null, envio, ref resposta);
            Assert.Equal("1", Valor(resposta, "Numero"));
            Assert.NotNull(Valor(resposta, "ListaNfse"));

            // enviar.xml issued two notes, with sequences 1 and 2, so a range starting at 3
            // matches neither and the stub answers E14.
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "3";
            plugin.ConsultarNfse(url, null, envio, ref resposta);
            Assert.Equal("E14", Valor(resposta, "Codigo"));
        }

        [Fact]
        public void CancelarNfse()
        {
            Envia("enviar.xml");
            BeltaroCancelarNfseEnvio envio = Le<BeltaroCancelarNfseEnvio>("cancelar.xml");
            string resposta = "";
            plugin.CancelarNfse(url, null, envio, ref resposta);
            // cancelar.xml's number matches sequence 1. The stub writes the note's full number
            // into the echoed request, so the answer shows the year form.
            Assert.Equal(DateTime.Now.Year + "00000001", Valor(resposta, "Numero"));
            Assert.Equal("1", Valor(resposta, "CodigoCancelamento"));
            Assert.NotNull(Valor(resposta, "DataHora"));

            // The note now holds a NfseCancelamento, so a second cancel gets E15.
            plugin.CancelarNfse(url, null, envio, ref resposta);
            Assert.Equal("E15", Valor(resposta, "Codigo"));
        }
    }
}
