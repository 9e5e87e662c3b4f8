// Exemplo: faz a parte do programa integrador, que cria o plugin como nfsecomum.IPluginSolucao,
// lê o pedido padrão de um arquivo e imprime a resposta.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

class Exemplo
{
    /// <summary>
    /// Maps each command-line operation to the type its request file is read as; "enviar" and
    /// "sincrono" share a type and differ only in the plugin method called at the switch. The
    /// default comparer is case-sensitive, so "Enviar" is rejected.
    /// </summary>
    static readonly Dictionary<string, Type> envios = new Dictionary<string, Type>
    {
        { "enviar", typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio) },
        { "sincrono", typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio) },
        { "consultarlote", typeof(nfsetipos.BeltaroConsultarLoteRpsEnvio) },
        { "consultarrps", typeof(nfsetipos.BeltaroConsultarNfseRpsEnvio) },
        { "consultarfaixa", typeof(nfsetipos.BeltaroConsultarNfseEnvio) },
        { "cancelar", typeof(nfsetipos.BeltaroCancelarNfseEnvio) },
    };

    static int Main(string[] args)
    {
        nfsecomum.IPluginSolucao plugin = new plugins.plugin_beldavikws();
        // With no argument the operation is "", which is not a key of envios, so it ends in the
        // usage message.
        string operacao = args.Length > 0 ? args[0] : "";
        string versao = "", producao = "", homologacao = "", resposta = "";
        // Version and URLs are fetched before anything else because the homologation URL is the
        // default address used further down.
        plugin.Versao(ref versao);
        plugin.RetornaURLs(ref producao, ref homologacao);
        if (operacao == "versao" || operacao == "urls")
        {
            Console.WriteLine(operacao == "versao" ? versao : producao + Environment.NewLine + homologacao);
            return 0;
        }
        // The checks short-circuit in order, so args[1] is only read once args.Length is at least
        // 2.
        if (!envios.ContainsKey(operacao) || args.Length < 2 || !File.Exists(args[1]))
        {
            Console.Error.WriteLine("uso: Exemplo versao|urls");
            Console.Error.WriteLine("     Exemplo enviar|sincrono|consultarlote|consultarrps|consultarfaixa|cancelar ARQUIVO [URL] [PFX SENHA]");
            return 1;
        }

        object envio;
        using (FileStream arquivo = File.OpenRead(args[1]))
            envio = new XmlSerializer(envios[operacao]).Deserialize(arquivo);
        string url = args.Length > 2 ? args[2] : homologacao;
        // A certificate is loaded only when both the PFX path and its password are given; with
        // four arguments, the path alone, certificado stays null.
        X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
        switch (operacao)
        {
            case "enviar": plugin.EnviarLoteRps(url, certificado, (nfsetipos.BeltaroEnviarLoteRpsEnvio)envio, ref resposta); break;
            case "sincrono": plugin.EnviarLoteRpsSincrono(url, certificado, (nfsetipos.BeltaroEnviarLoteRpsEnvio)envio, ref resposta); break;
            case "consultarlote": plugin.ConsultarLoteRps(url, certificado, (nfsetipos.BeltaroConsultarLoteRpsEnvio)envio, ref resposta); break;
            case "consultarrps": plugin.ConsultarNfseRps(url, certificado, (nfsetipos.BeltaroConsultarNfseRpsEnvio)envio, ref resposta); break;
            case "consultarfaixa": plugin.ConsultarNfse(url, certificado, (nfsetipos.BeltaroConsultarNfseEnvio)envio, ref resposta); break;
            case "cancelar": plugin.CancelarNfse(url, certificado, (nfsetipos.BeltaroCancelarNfseEnvio)envio, ref resposta); break;
        }
        // resposta starts as "", so whatever the plugin leaves in it is printed, even if that is
        // empty.
        Console.WriteLine(resposta);
        return 0;
    }
}
