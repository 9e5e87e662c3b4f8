using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

// complementos.txt é um arquivo só, lido por todos os testes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testes
{
    /// <summary>
    /// Dados e chamadas comuns: os pedidos vêm dos arquivos do exemplo.
    /// </summary>
    public static class Apoio
    {
        public static T Le<T>(string arquivo)
        {
            using (FileStream leitor = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        /// <summary>
        /// O texto do primeiro elemento com esse nome na resposta, ou null.
        /// </summary>
        public static string Valor(string resposta, string nome)
        {
            return XElement.Parse(resposta).Descendants().Where(e => e.Name.LocalName == nome).Select(e => e.Value).FirstOrDefault();
        }

        public static int PortaLivre()
        {
            TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ouvinte.Stop();
            return porta;
        }

        /// <summary>
        /// Serve uma resposta fixa a um único pedido, para as formas de resposta que o stand-in não dá.
        /// </summary>
        public static string ComResposta(string corpo, Func<string, string> chamada)
        {
            string url = "http://127.0.0.1:" + PortaLivre() + "/";
            using (HttpListener ouvinte = new HttpListener())
            {
                ouvinte.Prefixes.Add(url);
                ouvinte.Start();
                Task servidor = Task.Run(() =>
                {
                    HttpListenerContext contexto = ouvinte.GetContext();
                    byte[] bytes = Encoding.UTF8.GetBytes(corpo);
                    contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    contexto.Response.Close();
                });
                string resposta = chamada(url);
                servidor.Wait(10000);
                return resposta;
            }
        }
    }
}
