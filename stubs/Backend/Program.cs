// STAND-IN: reemplazo local del backend PHP del launcher (que aqui no se tiene), solo para pruebas.
// Sirve por HTTP en loopback los archivos de una carpeta; launcher/estado.php dice si el servidor
// del juego acepta una conexion TCP (el servidor del juego no se reconstruye) y, si la carpeta no
// trae updater/launcher/cliente.json, lo arma en cada pedido con los archivos de updater/launcher/cliente/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Backend
{
    public static class Program
    {
        // Argumentos: carpeta, prefijo URL, direccion del servidor del juego (host:puerto)
        public static void Main(string[] args)
        {
            string carpeta = args.Length > 0 ? args[0] : "stubs/backend";
            string prefijo = args.Length > 1 ? args[1] : "http://localhost:8080/";
            string juego = args.Length > 2 ? args[2] : "localhost:7171";
            Start(carpeta, prefijo, juego);
            Console.WriteLine("Backend de prueba escuchando en " + prefijo + " (carpeta " + Path.GetFullPath(carpeta) + ")");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string carpeta, string prefijo, string juego)
        {
            var http = new HttpListener();
            http.Prefixes.Add(prefijo);
            http.Start();
            // El bucle termina cuando se detiene el listener (GetContextAsync lanza)
            Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await http.GetContextAsync();
                    _ = Task.Run(() => Atender(ctx, carpeta, juego));
                }
            });
            return http;
        }

        static async Task Atender(HttpListenerContext ctx, string carpeta, string juego)
        {
            using var resp = ctx.Response;
            string rel = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/');
            string ruta = Path.Combine(carpeta, rel);
            byte[]? cuerpo = rel == "launcher/estado.php" ? JsonSerializer.SerializeToUtf8Bytes(new { online = Online(juego) })
                : File.Exists(ruta) ? File.ReadAllBytes(ruta)
                : rel == "updater/launcher/cliente.json" ? Manifiesto(carpeta)
                : null;
            if (cuerpo == null) { resp.StatusCode = 404; return; }
            resp.ContentLength64 = cuerpo.Length;
            await resp.OutputStream.WriteAsync(cuerpo);
        }

        static bool Online(string juego)
        {
            int dospuntos = juego.LastIndexOf(':');
            try
            {
                using var tcp = new TcpClient();
                return tcp.ConnectAsync(juego.Substring(0, dospuntos), int.Parse(juego.Substring(dospuntos + 1))).Wait(3000);
            }
            catch { return false; }
        }

        // p: ruta bajo cliente/ con '/', s: tamano, h: SHA-256 en hex minuscula
        static byte[] Manifiesto(string carpeta)
        {
            string raiz = Path.Combine(carpeta, "updater", "launcher", "cliente");
            var archivos = Directory.Exists(raiz) ? Directory.GetFiles(raiz, "*", SearchOption.AllDirectories) : new string[0];
            var files = archivos.Select(f => new
            {
                p = Path.GetRelativePath(raiz, f).Replace('\\', '/'),
                s = new FileInfo(f).Length,
                h = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant(),
            }).ToList();
            string zip = File.Exists(Path.Combine(carpeta, "updater", "launcher", "cliente.zip")) ? "updater/launcher/cliente.zip" : "";
            string version = archivos.Length == 0 ? "" : archivos.Max(File.GetLastWriteTimeUtc).ToString("yyyy.MM.dd.HHmmss");
            return JsonSerializer.SerializeToUtf8Bytes(new { version, zip, files });
        }
    }
}
