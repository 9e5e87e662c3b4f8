// Stand-in do programa integrador que carrega o plugin: o contrato nfsecomum.IPluginSolucao, o log e a
// leitura das configurações do prestador (Funcoes.FunGenericas). Não é o integrador real.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref String producao, ref String homologacao);
        void EnviarLoteRps(String url, X509Certificate2 certificado, nfsetipos.BeltaroEnviarLoteRpsEnvio envio, ref String resposta);
        void EnviarLoteRpsSincrono(String url, X509Certificate2 certificado, nfsetipos.BeltaroEnviarLoteRpsEnvio envio, ref String resposta);
        void ConsultarLoteRps(String url, X509Certificate2 certificado, nfsetipos.BeltaroConsultarLoteRpsEnvio envio, ref String resposta);
        void ConsultarNfseRps(String url, X509Certificate2 certificado, nfsetipos.BeltaroConsultarNfseRpsEnvio envio, ref String resposta);
        void ConsultarNfse(String url, X509Certificate2 certificado, nfsetipos.BeltaroConsultarNfseEnvio envio, ref String resposta);
        void CancelarNfse(String url, X509Certificate2 certificado, nfsetipos.BeltaroCancelarNfseEnvio envio, ref String resposta);
    }

    public static class Log
    {
        private static readonly object trava = new object();

        /// <summary>
        /// Acrescenta a linha, depois da data e hora, ao integrador.log do diretório corrente.
        /// </summary>
        public static void WriteLine(string linha)
        {
            lock (trava)
                File.AppendAllText("integrador.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }
}

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// Lê a configuração do prestador no complementos.txt do diretório corrente, uma linha
        /// cnpj;chave;valor por configuração. Sem o arquivo ou sem a linha, devolve "".
        /// </summary>
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            if (!File.Exists("complementos.txt")) return "";
            foreach (string linha in File.ReadAllLines("complementos.txt"))
            {
                string[] campos = linha.Split(new[] { ';' }, 3);
                if (campos.Length == 3 && campos[0] == cnpj && campos[1] == chave) return campos[2];
            }
            return "";
        }

        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            return BuscaComplementosConfigurador(cnpj, "numeroNotaPrefeitura") == "sim";
        }
    }
}
