// Stand-in do webservice NFS-e ABRASF 2.03 da prefeitura, que não se pode ter aqui: recebe lotes,
// emite notas, consulta e cancela, guardando tudo em memória e respondendo com os dados recebidos.
// Uso: Prefeitura [porta] (8023 sem argumento), em http://127.0.0.1:porta/ até ser encerrado.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Prefeitura
{
    public class Servico
    {
        private static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Estado da prefeitura, no OrgaoGerador e no endereço do prestador.
        /// </summary>
        private const string UF = "PR";
        private readonly HttpListener ouvinte = new HttpListener();
        private readonly List<Nota> notas = new List<Nota>();
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>(); // por protocolo

        private class Nota
        {
            public string Prestador, Rps, Numero;
            public long Sequencia;
            public XElement CompNfse;
        }

        private class Lote
        {
            public string Prestador, Numero, Protocolo, Recebimento;
            public List<Nota> Notas;
            public XElement Erros;
        }

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8023;
            new Servico(porta).Inicia();
            Console.WriteLine("Prefeitura em http://127.0.0.1:" + porta + "/ (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }

        public Servico(int porta)
        {
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(() =>
            {
                // Um pedido por vez, então as listas não precisam de trava. Um cliente que desiste
                // no meio não derruba o serviço.
                while (ouvinte.IsListening)
                {
                    try { Responde(ouvinte.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        /// <summary>
        /// Lê a operação (primeiro elemento do Body) e o pedido ABRASF (texto do filho xml) e responde
        /// com a resposta ABRASF como texto do elemento return.
        /// </summary>
        private void Responde(HttpListenerContext contexto)
        {
            string corpo;
            try
            {
                XElement operacao = XDocument.Load(contexto.Request.InputStream).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
                XElement envio = XElement.Parse(operacao.Elements().First(e => e.Name.LocalName == "xml").Value);
                XElement resposta = Atende(operacao.Name.LocalName, envio);
                // The reply's Envelope and Body carry no namespace, unlike SOAP, whose envelope
                // elements belong to the SOAP envelope namespace.
                corpo = new XElement("Envelope", new XElement("Body", new XElement(operacao.Name.LocalName + "Response",
                    new XElement("return", resposta.ToString(SaveOptions.DisableFormatting))))).ToString(SaveOptions.DisableFormatting);
            }
            catch (Exception ex)
            {
                // A failure returns status 500 with the bare exception text, unlike SOAP, where a
                // failure comes back as a Fault element inside the envelope.
                contexto.Response.StatusCode = 500;
                corpo = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(corpo);
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private XElement Atende(string operacao, XElement envio)
        {
            Lote lote;
            XElement erro;
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    erro = RecebeLote(envio, out lote);
                    return new XElement(ns + "EnviarLoteRpsResposta", erro ?? (object)Recibo(lote));
                case "RecepcionarLoteRpsSincrono":
                    erro = RecebeLote(envio, out lote);
                    return new XElement(ns + "EnviarLoteRpsSincronoResposta", erro ?? (object)new object[] { Recibo(lote), lote.Erros ?? ListaNfse(lote.Notas) });
                case "ConsultarLoteRps":
                    string prestador = CpfCnpj(envio.Element(ns + "Prestador"));
                    if (!lotes.TryGetValue((string)envio.Element(ns + "Protocolo") ?? "", out lote) || lote.Prestador != prestador)
                        return new XElement(ns + "ConsultarLoteRpsResposta", new XElement(ns + "Situacao", 1), Mensagem("E12", "Protocolo não encontrado para o prestador."));
                    return new XElement(ns + "ConsultarLoteRpsResposta", new XElement(ns + "Situacao", lote.Erros != null ? 3 : 4), lote.Erros ?? ListaNfse(lote.Notas));
                case "ConsultarNfsePorRps":
                    string rps = ChaveRps(envio.Element(ns + "IdentificacaoRps"));
                    prestador = CpfCnpj(envio.Element(ns + "Prestador"));
                    Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Rps == rps);
                    return new XElement(ns + "ConsultarNfseRpsResposta", nota != null ? nota.CompNfse : Mensagem("E13", "RPS não encontrado."));
                case "ConsultarNfsePorFaixa":
                    return new XElement(ns + "ConsultarNfseFaixaResposta", ConsultaFaixa(envio));
                case "CancelarNfse":
                    return new XElement(ns + "CancelarNfseResposta", Cancela(envio.Element(ns + "Pedido")));
                default:
                    throw new NotSupportedException("Operação desconhecida: " + operacao);
            }
        }

        /// <summary>
        /// Recebe o lote sob o próximo protocolo e o processa na hora: cada RPS vira uma NFS-e, a menos
        /// que um RPS do lote já tenha sido usado pelo prestador; aí nenhuma nota é emitida e o lote
        /// fica com os erros. Um número de lote já recebido do prestador é recusado (a lista devolvida).
        /// </summary>
        private XElement RecebeLote(XElement envio, out Lote lote)
        {
            XElement loteRps = envio.Element(ns + "LoteRps");
            lote = new Lote { Prestador = CpfCnpj(loteRps), Numero = (string)loteRps.Element(ns + "NumeroLote"), Recebimento = Data(DateTime.Now) };
            string prestador = lote.Prestador, numero = lote.Numero;
            if (lotes.Values.Any(l => l.Prestador == prestador && l.Numero == numero))
                return Mensagem("E11", "Lote " + numero + " já recebido do prestador.");

            List<XElement> declaracoes = loteRps.Element(ns + "ListaRps").Elements(ns + "Rps").Select(r => r.Element(ns + "InfDeclaracaoPrestacaoServico")).ToList();
            HashSet<string> usados = new HashSet<string>(notas.Where(n => n.Prestador == prestador).Select(n => n.Rps));
            XElement erros = new XElement(ns + "ListaMensagemRetornoLote");
            foreach (XElement declaracao in declaracoes)
            {
                XElement identificacao = declaracao.Element(ns + "Rps").Element(ns + "IdentificacaoRps");
                if (!usados.Add(ChaveRps(identificacao)))
                    erros.Add(new XElement(ns + "MensagemRetorno", new XElement(identificacao), new XElement(ns + "Codigo", "E10"), new XElement(ns + "Mensagem", "RPS já informado.")));
            }
            if (erros.HasElements)
                lote.Erros = erros;
            else
                lote.Notas = declaracoes.Select(d => Emite(prestador, d)).ToList();
            lote.Protocolo = (lotes.Count + 1).ToString("D10");
            lotes[lote.Protocolo] = lote;
            return null;
        }

        private XElement[] Recibo(Lote lote)
        {
            return new[] { new XElement(ns + "NumeroLote", lote.Numero), new XElement(ns + "DataRecebimento", lote.Recebimento), new XElement(ns + "Protocolo", lote.Protocolo) };
        }

        /// <summary>
        /// Emite a NFS-e do RPS com os valores calculados dele e a declaração como recebida.
        /// </summary>
        private Nota Emite(string prestador, XElement declaracao)
        {
            XElement servico = declaracao.Element(ns + "Servico");
            Func<string, decimal> valor = nome => (decimal?)servico.Element(ns + "Valores").Element(ns + nome) ?? 0;
            decimal baseCalculo = valor("ValorServicos") - valor("ValorDeducoes") - valor("DescontoIncondicionado");
            decimal iss = Math.Round(baseCalculo * valor("Aliquota") / 100, 2, MidpointRounding.AwayFromZero);
            decimal liquido = valor("ValorServicos") - valor("ValorPis") - valor("ValorCofins") - valor("ValorInss") - valor("ValorIr") - valor("ValorCsll")
                - valor("OutrasRetencoes") - ((string)servico.Element(ns + "IssRetido") == "1" ? iss : 0) - valor("DescontoIncondicionado") - valor("DescontoCondicionado");

            DateTime agora = DateTime.Now;
            Nota nota = new Nota { Prestador = prestador, Rps = ChaveRps(declaracao.Element(ns + "Rps").Element(ns + "IdentificacaoRps")), Sequencia = notas.Count + 1 };
            nota.Numero = agora.Year + nota.Sequencia.ToString("D8");
            string codigoVerificacao = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(nota.Numero + prestador + nota.Rps))).Replace("-", "").Substring(0, 9);
            XElement municipio = servico.Element(ns + "CodigoMunicipio");
            nota.CompNfse = new XElement(ns + "CompNfse", new XElement(ns + "Nfse", new XAttribute("versao", "2.03"),
                new XElement(ns + "InfNfse", new XAttribute("Id", "nfse" + nota.Numero),
                    new XElement(ns + "Numero", nota.Numero),
                    new XElement(ns + "CodigoVerificacao", codigoVerificacao),
                    new XElement(ns + "DataEmissao", Data(agora)),
                    new XElement(ns + "ValoresNfse",
                        new XElement(ns + "BaseCalculo", Valor(baseCalculo)),
                        new XElement(ns + "Aliquota", valor("Aliquota")),
                        new XElement(ns + "ValorIss", Valor(iss)),
                        new XElement(ns + "ValorLiquidoNfse", Valor(liquido))),
                    new XElement(ns + "PrestadorServico",
                        new XElement(declaracao.Element(ns + "Prestador")) { Name = ns + "IdentificacaoPrestador" },
                        new XElement(ns + "Endereco", new XElement(municipio), new XElement(ns + "Uf", UF), new XElement(ns + "CodigoPais", "1058"))),
                    new XElement(ns + "OrgaoGerador", new XElement(municipio), new XElement(ns + "Uf", UF)),
                    new XElement(ns + "DeclaracaoPrestacaoServico", new XElement(declaracao)))));
            notas.Add(nota);
            return nota;
        }

        /// <summary>
        /// As notas do prestador de NumeroNfseInicial a NumeroNfseFinal (só a inicial, sem final), 50 por
        /// página.
        /// </summary>
        private XElement ConsultaFaixa(XElement envio)
        {
            XElement faixa = envio.Element(ns + "Faixa");
            long inicial = (long)faixa.Element(ns + "NumeroNfseInicial");
            long final = (long?)faixa.Element(ns + "NumeroNfseFinal") ?? inicial;
            int pagina = (int?)envio.Element(ns + "Pagina") ?? 1;
            string prestador = CpfCnpj(envio.Element(ns + "Prestador"));
            List<Nota> achadas = notas.Where(n => n.Prestador == prestador && NaFaixa(n, inicial, final)).ToList();
            List<Nota> pagina50 = achadas.Skip((pagina - 1) * 50).Take(50).ToList();
            if (pagina50.Count == 0)
                return Mensagem("E14", "Nenhuma NFS-e encontrada na faixa.");
            XElement lista = ListaNfse(pagina50);
            if (achadas.Count > pagina * 50)
                lista.Add(new XElement(ns + "ProximaPagina", pagina + 1));
            return lista;
        }

        /// <summary>
        /// Cancela a nota do pedido e devolve RetCancelamento com o pedido recebido (com o número
        /// completo da nota) e a data e hora; nota desconhecida ou já cancelada é recusada.
        /// </summary>
        private XElement Cancela(XElement pedido)
        {
            XElement identificacao = pedido.Element(ns + "InfPedidoCancelamento").Element(ns + "IdentificacaoNfse");
            Nota nota = Acha(CpfCnpj(identificacao), (long)identificacao.Element(ns + "Numero"));
            if (nota == null)
                return Mensagem("E14", "NFS-e não encontrada.");
            if (nota.CompNfse.Element(ns + "NfseCancelamento") != null)
                return Mensagem("E15", "NFS-e já cancelada.");
            identificacao.Element(ns + "Numero").Value = nota.Numero;
            XElement cancelamento = new XElement(ns + "NfseCancelamento", new XAttribute("versao", "2.03"),
                new XElement(ns + "Confirmacao", pedido, new XElement(ns + "DataHora", Data(DateTime.Now))));
            nota.CompNfse.Add(cancelamento);
            return new XElement(ns + "RetCancelamento", cancelamento);
        }

        private Nota Acha(string prestador, long numero)
        {
            return notas.FirstOrDefault(n => n.Prestador == prestador && NaFaixa(n, numero, numero));
        }

        /// <summary>
        /// Um número pedido acha a nota pela sequência ou pelo número completo, como inteiros.
        /// </summary>
        private static bool NaFaixa(Nota nota, long inicial, long final)
        {
            long numero = long.Parse(nota.Numero);
            return nota.Sequencia >= inicial && nota.Sequencia <= final || numero >= inicial && numero <= final;
        }

        private XElement ListaNfse(List<Nota> lista)
        {
            return new XElement(ns + "ListaNfse", lista.Select(n => n.CompNfse));
        }

        private static XElement Mensagem(string codigo, string mensagem)
        {
            return new XElement(ns + "ListaMensagemRetorno", new XElement(ns + "MensagemRetorno",
                new XElement(ns + "Codigo", codigo), new XElement(ns + "Mensagem", mensagem)));
        }

        private static string CpfCnpj(XElement pai)
        {
            return (string)pai.Element(ns + "CpfCnpj").Elements().First();
        }

        private static string ChaveRps(XElement identificacao)
        {
            return string.Join("|", identificacao.Elements().Select(e => e.Value));
        }

        private static string Data(DateTime data)
        {
            return data.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static string Valor(decimal valor)
        {
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
