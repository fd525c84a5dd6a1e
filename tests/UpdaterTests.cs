/*
 * Tests the Updater, SelfUpdate and Cfg against the in-process backend over loopback, with a
 * temporary folder per run. The static constructor reserves an HTTP port and opens a TCP listener
 * that acts as the game server. It points the launcher's environment variables at these before Cfg
 * is used, then starts the backend. Each test instance wipes the backend folder and the installed
 * client. Each test then publishes files under the backend folder, runs the updater, and compares
 * installed bytes, write times or messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace TelmeLix.Tests
{
    /// <summary>Updater, SelfUpdate y Cfg contra el backend de prueba (stubs/Backend). Comparten Cfg
    /// (LAUNCHER_URL y la carpeta del cliente), asi que estan en una sola clase y corren una tras otra.</summary>
    public class UpdaterTests
    {
        static readonly string Raiz = Path.Combine(Path.GetTempPath(), "telmelix-" + Guid.NewGuid().ToString("N"));
        static readonly string Carpeta = Path.Combine(Raiz, "backend");
        /// <summary>
        /// Port 0 lets the OS choose. While this listener is open, the backend's estado.php
        /// connects successfully and reports online.
        /// </summary>
        static readonly TcpListener Juego = new(IPAddress.Loopback, 0);
        static readonly string Prefijo;
        static HttpListener _http;

        static UpdaterTests()
        {
            // Binding port 0 and stopping frees a port number that the HttpListener prefix then
            // reuses.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Prefijo = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();
            Juego.Start();
            // Antes de que algo toque Cfg: el backend y la carpeta del cliente quedan en esta maquina
            Environment.SetEnvironmentVariable("LAUNCHER_URL", Prefijo);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Raiz, "datos")).FullName);
            _http = Iniciar();
        }

        /// <summary>
        /// Kept separate so a test that closes the backend can start it again on the same prefix.
        /// </summary>
        static HttpListener Iniciar() => Backend.Program.Start(Carpeta, Prefijo, "127.0.0.1:" + ((IPEndPoint)Juego.LocalEndpoint).Port);

        // Cada prueba empieza sin cliente instalado y con el backend vacio
        public UpdaterTests()
        {
            // The client folder is deleted and not recreated, so each update starts from nothing
            // installed.
            foreach (var d in new[] { Carpeta, Cfg.ClientDir })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            // With no cliente.json in the folder, the backend builds the manifest on each request
            // from the files under updater/launcher/cliente/.
            Directory.CreateDirectory(Carpeta);
        }

        static string Servidor(string rel) => Path.Combine(Carpeta, rel);
        static string Local(string rel) => Path.Combine(Cfg.ClientDir, rel);
        static void Publicar(string rel, string texto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Servidor(rel))!);
            File.WriteAllText(Servidor(rel), texto);
        }
        static void IgualAlServidor(string rel) =>
            Assert.Equal(File.ReadAllBytes(Servidor("updater/launcher/cliente/" + rel)), File.ReadAllBytes(Local(rel)));
        /// <summary>
        /// A Progress with no handler, so reports are discarded.
        /// </summary>
        static Task<UpdateResult> Run(bool fullCheck) => new Updater(new Progress<Avance>()).Run(fullCheck);

        [Fact]
        public async Task InstalaYLuegoBajaSoloLoQueCambio()
        {
            Publicar("updater/launcher/cliente/" + Cfg.ClientExe, "exe del cliente");
            Publicar("updater/launcher/cliente/data/mi archivo.txt", "datos");
            Publicar("updater/launcher/cliente/data/otro.txt", "otro");
            var res = await Run(false);
            Assert.True(res.Ok, res.Message);
            Assert.NotEmpty(res.Version);
            foreach (var rel in new[] { Cfg.ClientExe, "data/mi archivo.txt", "data/otro.txt" }) IgualAlServidor(rel);

            // These write times must not change after the second run, which shows that unchanged
            // files are not downloaded again.
            var fechaExe = File.GetLastWriteTimeUtc(Local(Cfg.ClientExe));
            var fechaOtro = File.GetLastWriteTimeUtc(Local("data/otro.txt"));
            // The new text changes both size and hash, so even the quick check sees the change.
            Publicar("updater/launcher/cliente/data/mi archivo.txt", "datos nuevos");
            Assert.True((await Run(false)).Ok);
            IgualAlServidor("data/mi archivo.txt");
            Assert.Equal(fechaExe, File.GetLastWriteTimeUtc(Local(Cfg.ClientExe)));
            Assert.Equal(fechaOtro, File.GetLastWriteTimeUtc(Local("data/otro.txt")));
        }

        [Fact]
        public async Task LaRevisionCompletaReparaLoQueElEstadoNoVe()
        {
            Publicar("updater/launcher/cliente/" + Cfg.ClientExe, "exe del cliente");
            Assert.True((await Run(false)).Ok);
            string exe = Local(Cfg.ClientExe);
            var fecha = File.GetLastWriteTimeUtc(exe);
            File.WriteAllText(exe, "exe del client!");   // mismo tamano y misma fecha
            File.SetLastWriteTimeUtc(exe, fecha);

            // The quick run keeps the edited content, which shows it relies on size and date. The
            // full run below rehashes and restores the server's bytes.
            Assert.True((await Run(false)).Ok);
            Assert.Equal("exe del client!", File.ReadAllText(exe));
            Assert.True((await Run(true)).Ok);
            IgualAlServidor(Cfg.ClientExe);
        }

        [Fact]
        public async Task LaPrimeraInstalacionUsaElZip()
        {
            Publicar("updater/launcher/cliente/" + Cfg.ClientExe, "exe del cliente");
            Publicar("updater/launcher/cliente/data/a.txt", "a");
            // Every zip entry sits under a top Cliente/ folder, and extra.txt exists only in the
            // zip.
            using (var zip = ZipFile.Open(Servidor("updater/launcher/cliente.zip"), ZipArchiveMode.Create))
                foreach (var (nombre, texto) in new[] { ("Cliente/Game Client.exe", "exe del cliente"), ("Cliente/data/a.txt", "a"), ("Cliente/extra.txt", "solo en el zip") })
                    using (var w = new StreamWriter(zip.CreateEntry(nombre).Open())) w.Write(texto);

            Assert.True((await Run(false)).Ok);
            IgualAlServidor(Cfg.ClientExe);
            IgualAlServidor("data/a.txt");
            // extra.txt appears at the root of the client folder, so the top zip folder was
            // stripped during extraction.
            Assert.Equal("solo en el zip", File.ReadAllText(Local("extra.txt")));
            Assert.False(File.Exists(Local("Game Client.exe")));
        }

        [Fact]
        public async Task LosDatosDeLaVentana()
        {
            Publicar("launcher/config.php", "{\"titulo_noticias\":\"NOVEDADES\",\"link_discord\":\"http://127.0.0.1/discord\"}");
            Publicar("launcher/noticias.php", "[{\"tag\":\"PARCHE\",\"title\":\"Uno\",\"date\":\"hoy\",\"body\":\"texto\"},{\"title\":\"Dos\"}]");
            var config = await Cfg.GetJson<RemoteConfig>(Cfg.UrlConfig);
            Assert.Equal("NOVEDADES", config!.titulo_noticias);
            Assert.Equal("http://127.0.0.1/discord", config.link_discord);
            Assert.Equal("launcher/logo.png", config.logo);
            Assert.True((await Cfg.GetJson<EstadoServidor>(Cfg.UrlEstado))!.online);
            var noticias = (await Cfg.GetJson<List<NewsItem>>(Cfg.UrlNoticias))!;
            Assert.Equal(new[] { "Uno", "Dos" }, noticias.Select(n => n.title));
            Assert.Equal("NOTICIA", noticias[1].tag);
        }

        [Fact]
        public async Task SinLauncherMasNuevoNoSeBajaNada()
        {
            // Con un sha256 que no coincide: aunque se bajara, nunca reemplaza el ejecutable de las pruebas
            Publicar("updater/launcher/app/launcher.json", "{\"version\":\"" + Cfg.AppVersion.ToString(3) + "\",\"file\":\"TelmeLix.exe\",\"sha256\":\"00\"}");
            Publicar("updater/launcher/app/TelmeLix.exe", "no se baja");
            var reportes = new Reportes();
            Assert.False(await SelfUpdate.Check(reportes));
            Assert.Empty(reportes);
        }

        /// <summary>
        /// Report can be called from any thread, so adding to the list is locked.
        /// </summary>
        class Reportes : List<Avance>, IProgress<Avance>
        {
            public void Report(Avance a) { lock (this) Add(a); }
        }

        [Fact]
        public async Task SinBackendOSinClientePublicadoLosMensajesDependenDeLoInstalado()
        {
            // With the listener closed, every request fails, which tests the offline messages.
            _http.Close();
            try
            {
                var res = await Run(false);
                Assert.False(res.Ok);
                Assert.StartsWith("No se pudo conectar con el servidor", res.Message);
                // Once a client exe is installed, a failed check still allows playing (Ok true).
                File.WriteAllText(Local(Cfg.ClientExe), "instalado");
                res = await Run(false);
                Assert.True(res.Ok);
                Assert.StartsWith("No se pudo revisar", res.Message);
            }
            finally { _http = Iniciar(); }

            // The backend is back but publishes no client files, so the generated manifest is
            // empty. The result depends on whether the exe is installed.
            var vacio = await Run(false);
            Assert.True(vacio.Ok);
            Assert.StartsWith("El servidor aun no publica", vacio.Message);
            File.Delete(Local(Cfg.ClientExe));
            vacio = await Run(false);
            Assert.False(vacio.Ok);
            Assert.StartsWith("El cliente todavia no esta publicado", vacio.Message);
        }

        [Fact]
        public async Task UnArchivoDanadoSeNombraYNoDejaRestos()
        {
            Publicar("updater/launcher/cliente/data/a.txt", "abc");
            // The published manifest gives the right size but a hash that does not match "abc", so
            // the download must fail its check.
            Publicar("updater/launcher/cliente.json", "{\"version\":\"1\",\"files\":[{\"p\":\"data/a.txt\",\"s\":3,\"h\":\"" + new string('0', 64) + "\"}]}");
            var res = await Run(false);
            Assert.False(res.Ok);
            Assert.StartsWith("No se pudo descargar data/a.txt", res.Message);
            // No temporary .descarga file may remain anywhere in the client folder after the
            // failure.
            Assert.Empty(Directory.GetFiles(Cfg.ClientDir, "*.descarga", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task UnaRutaQueSaleDeLaCarpetaSeRechaza()
        {
            // Si la ruta pasara, el archivo esta publicado y con su hash: se escribiria fuera del cliente
            Publicar("updater/launcher/x", "x");
            // The entry has the correct size and hash, so only the ../ path can cause the
            // rejection. Run throws instead of returning a failed result.
            Publicar("updater/launcher/cliente.json", "{\"version\":\"1\",\"files\":[{\"p\":\"../x\",\"s\":1,\"h\":\"" + Cfg.Sha256File(Servidor("updater/launcher/x")) + "\"}]}");
            await Assert.ThrowsAsync<InvalidDataException>(() => Run(false));
            Assert.False(File.Exists(Path.Combine(Cfg.ClientDir, "..", "x")));
        }

        [Fact]
        public Task UnaPaginaQueNoExisteLanzaExcepcion() =>
            Assert.ThrowsAsync<HttpRequestException>(() => Cfg.GetText(Cfg.BaseUrl + "launcher/no_existe.php"));
    }
}
