using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

// ============================================================
//  GARRORA - LAUNCHER / ACTUALIZADOR PROPIO
//  Backend PHP:
//    launcher/config.php
//    launcher/estado.php
//    launcher/noticias.php
//    updater/launcher/cliente.json
//    updater/launcher/cliente/
//    updater/launcher/app/launcher.json
// ============================================================

namespace TelmeLix
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field for the process lifetime so the mutex is not collected and
        /// released while the launcher runs.
        /// </summary>
        private static System.Threading.Mutex? _unico;
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Si es el relanzamiento silencioso tras un auto-update, el proceso
            // viejo todavia suelta su mutex unos milisegundos: se espera un poco
            // (colchon de ~10 s) en vez de cerrar de golpe, que era lo que hacia
            // desaparecer el lanzador sin avisar a pocos segundos de abrirlo.
            bool actualizado = e.Args.Contains("--actualizado");
            // A normal start waits 0 ms, so a second copy is detected immediately; only the
            // post-update relaunch waits up to 10 s for the old process to release.
            int espera = actualizado ? 10000 : 0;

            // The Local\ prefix scopes the single-instance check to the current user session, so
            // other users' sessions can each run one copy.
            _unico = new System.Threading.Mutex(false, "Local\\GarroRaLauncherUnico");
            bool primera;
            try
            {
                primera = _unico.WaitOne(espera);   // 0 = comprueba al instante y vuelve (relaunch normal)
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // Un lanzador anterior murio sin soltar el mutex: se puede quedar.
                primera = true;
            }

            // Another instance already owns the mutex, so this copy exits without showing a
            // window.
            if (!primera)
            {
                Shutdown();
                return;
            }
            var w = new MainWindow();
            MainWindow = w;
            w.Show();
        }
    }

    public static class Cfg
    {
        // Where the backend lives (same server that serves the client files)
        public static readonly string BaseUrl      = Environment.GetEnvironmentVariable("LAUNCHER_URL") ?? "https://garrora.example/";
        public static readonly string UrlConfig    = BaseUrl + "launcher/config.php";
        public static readonly string UrlEstado    = BaseUrl + "launcher/estado.php";
        public static readonly string UrlNoticias  = BaseUrl + "launcher/noticias.php";
        public static readonly string UrlCliente   = BaseUrl + "updater/launcher/cliente.json";
        public static readonly string UrlArchivos  = BaseUrl + "updater/launcher/cliente/";
        public static readonly string UrlApp       = BaseUrl + "updater/launcher/app/launcher.json";
        // Version del lanzador leida del ensamblado. Asi el numero en pantalla
        // y el que envia al updater van siempre sincronizados.
        public static readonly Version AppVersion =
            typeof(Cfg).Assembly.GetName().Version ?? new Version(1, 0, 0);
        public static string AppVersionText =>
            "v" + AppVersion.Major + "." + AppVersion.Minor + "." + Math.Max(0, AppVersion.Build);

        // Carpeta des los archivos del launcher (LO QUE DESCARGA EL USUARIO)
        public static string AppDir => AppContext.BaseDirectory;

        // Where this launcher builds the playable client (per-user, always writable)
        public static string ClientDir => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroRa", "cliente");

        // Local cache / state lives inside the client folder
        public static string DataDir => System.IO.Path.Combine(ClientDir, "_launcher");

        // Ejecutable del propio lanzador
        public static string ExePath => Environment.ProcessPath ?? System.IO.Path.Combine(AppDir, "TelmeLix.exe");
        public const string ClientExe = "otclient_gl_x64.exe";

        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
        };

        public static readonly HttpClient Http = CreateHttp();
        private static HttpClient CreateHttp()
        {
            // No global timeout, because large client downloads can run for minutes; each call
            // must supply its own CancellationTokenSource, as GetText does.
            var c = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("GarroRaLauncher/" + AppVersion.ToString(3));
            return c;
        }

        // Small helper: GET a URL and return text (throws on failure, caller decides)
        public static async Task<string> GetText(string url, int seconds = 12)
        {
            // The token covers both the request and reading the body, so the whole fetch is
            // bounded by the given seconds (12 by default).
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            // Appends a ticks-based query parameter so caches between here and the backend never
            // serve a stale manifest or status; uses '&' when the URL already has a query.
            string bust = url.Contains('?') ? "&" : "?";
            using var resp = await Http.GetAsync(url + bust + "t=" + DateTime.UtcNow.Ticks, cts.Token);
            // Non-success status codes throw here, so callers get an exception instead of an error
            // page parsed as JSON.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync(cts.Token);
        }

        public static async Task<T?> GetJson<T>(string url, int seconds = 12)
        {
            string t = await GetText(url, seconds);
            // Can return null when the body is the JSON literal null; callers must check.
            return JsonSerializer.Deserialize<T>(t, Json);
        }

        // SHA-256 of a file, lowercase hex
        public static string Sha256File(string path)
        {
            using var sha = SHA256.Create();
            // FileShare.ReadWrite lets the hash be taken even if another process still has the
            // file open for writing; 1 << 16 is a 64 KiB read buffer.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
            byte[] h = sha.ComputeHash(fs);
            // Lowercase hex so the result compares directly with lowercase manifest hashes.
            return Convert.ToHexString(h).ToLowerInvariant();
        }

        // Path relativo a URL: unicamente codifica cada segmento del path. NO codifica '/' (separador).
        // Esto evita romper rutas cuyo nombre tenga espacios o caracteres futuros.
        public static string EscapePath(string rel)
        {
            // Each segment is escaped on its own, so "data/my file.png" becomes
            // "data/my%20file.png" while the separators stay literal.
            return string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// Binary megabytes: 1572864 bytes shows as "1.5 MB" (decimal separator follows the current
        /// culture).
        /// </summary>
        public static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0") + " MB";
    }

    // ----------------- modelos de backend -----------------
    public class RemoteConfig
    {
        public string titulo_noticias { get; set; } = "NOTICIAS DEL OTSERVER";
        public string texto_version   { get; set; } = "Versión 8.6";
        public string link_web        { get; set; } = "https://garrora.example/";
        public string link_registro   { get; set; } = "https://garrora.example/?subtopic=createaccount";
        public string link_discord    { get; set; } = "";
        public string logo            { get; set; } = "launcher/logo.png";
    }
    public class NewsItem
    {
        public string tag   { get; set; } = "NOTICIA";
        public string title { get; set; } = "";
        public string body  { get; set; } = "";
        public string date  { get; set; } = "";
    }
    public class EstadoServidor { public bool online { get; set; } }

    // Resultado de Updater.Run
    public class UpdateResult
    {
        public bool Ok;
        public string? Message;
        public string Version = "";
        public bool NeedsCloseGame;
    }

    // Manifest del cliente (updater/launcher/cliente.json)
    public class ManifestFile { public string p { get; set; } public long s { get; set; } public string h { get; set; } }
    public class Manifest
    {
        public string version { get; set; } = "";
        public string zip { get; set; } = "";
        public string exe { get; set; } = Cfg.ClientExe;
        public List<ManifestFile> files { get; set; } = new();
    }

    // Manifest del lanzador (updater/launcher/app/launcher.json)
    public class LauncherInfo
    {
        public string version { get; set; } = "0.0.0";
        public string file    { get; set; } = "TelmeLix.exe";
        public string sha256  { get; set; } = "";
    }

    /// <summary>
    /// Size and timestamp recorded with the hash, so FindChanged skips rehashing unchanged files.
    /// </summary>
    public class LocalFile { public long s { get; set; } public long t { get; set; } public string h { get; set; } }
    public class LocalState
    {
        public string version { get; set; } = "";
        public Dictionary<string, LocalFile> files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        static string FilePath => Path.Combine(Cfg.DataDir, "estado.json");

        public static LocalState Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var st = JsonSerializer.Deserialize<LocalState>(File.ReadAllText(FilePath), Cfg.Json) ?? new LocalState();
                    // Deserialization yields a dictionary with the default comparer, so it is
                    // rebuilt case-insensitive; a null files entry in the JSON becomes an empty
                    // dictionary instead of failing later lookups.
                    st.files = new Dictionary<string, LocalFile>(st.files ?? new(), StringComparer.OrdinalIgnoreCase);
                    return st;
                }
            }
            catch { }
            // A missing, unreadable or malformed state file yields an empty state, so every client
            // file will be treated as unknown and rechecked.
            return new LocalState();
        }
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Cfg.DataDir);
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, Cfg.Json));
                // Writing to a temp file and moving it over the old one with overwrite means a
                // crash mid-write leaves the previous estado.json intact rather than a truncated
                // file.
                File.Move(tmp, FilePath, true);
            }
            catch { }
        }
    }

    // Progreso de la actualizacion
    public class Avance
    {
        /// <summary>
        /// Progress fractions in the range 0 to 1, for the current file and for the whole update.
        /// </summary>
        public double Archivo01;
        public double Total01;
        public string Estado = "";
        public string Archivo = "";
        public string Velocidad = "";
    }
}
