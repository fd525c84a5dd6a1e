/*
 * Brings a local game client folder in line with a server manifest and replaces the launcher's own
 * executable when a newer one is published. Run fetches the manifest, uses FindChanged to compare
 * each file's size and SHA-256 with local copies, and gives up if the client is running. It may
 * download and extract the whole zip first, then fetches what is still different through
 * DownloadFiles and DownloadOne. Hashes are cached in LocalState, keyed by size and write time, so
 * unchanged files are not rehashed on later runs. Progress goes through a throttled Report, and
 * SelfUpdate swaps the launcher through .new and .old files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TelmeLix
{
    /// <summary>
    /// Actualización diferencial del cliente. Compara el manifiesto (tamaño + hash) contra el
    /// estado local y sólo baja/reemplaza lo que cambió.
    /// </summary>
    public class Updater
    {
        private readonly IProgress<Avance> _ui;
        private readonly Stopwatch _throttle = Stopwatch.StartNew();
        /// <summary>
        /// Starts at -1000 so the very first unforced report passes the throttle (0 - (-1000) =
        /// 1000 ≥ 90).
        /// </summary>
        private long _lastReport = -1000;
        /// <summary>
        /// Drops reports arriving less than 90 ms after the last delivered one unless force is set;
        /// with calls at 0, 50 and 95 ms, only 0 and 95 reach the UI.
        /// </summary>
        private void Report(Avance a, bool force = false)
        {
            long now = _throttle.ElapsedMilliseconds;
            if (!force && now - _lastReport < 90) return;
            _lastReport = now;
            _ui.Report(a);
        }

        public Updater(IProgress<Avance> ui) { _ui = ui; }

        public static bool ClientInstalled => File.Exists(Path.Combine(Cfg.ClientDir, Cfg.ClientExe));

        /// <summary>
        /// Only a process with the client's name whose executable path resolves to the client
        /// folder's exe counts. A path that is null or unreadable also counts, so an update never
        /// overwrites a client that might be in use.
        /// </summary>
        public static bool ClientRunning()
        {
            string exePath = Path.GetFullPath(Path.Combine(Cfg.ClientDir, Cfg.ClientExe));
            string nombre = Path.GetFileNameWithoutExtension(Cfg.ClientExe);
            bool abierto = false;
            foreach (var p in Process.GetProcessesByName(nombre))
            {
                try
                {
                    // Once a match is found, the remaining processes are still visited, but only
                    // so the finally block disposes them.
                    if (abierto) continue;
                    string ruta = p.MainModule?.FileName;
                    // si no podemos leer la ruta, mejor decir "esta abierto" que dejar actualizar encima
                    if (ruta == null || string.Equals(Path.GetFullPath(ruta), exePath,
                        StringComparison.OrdinalIgnoreCase)) abierto = true;
                }
                catch { abierto = true; }
                finally { p.Dispose(); }
            }
            return abierto;
        }

        /// <summary>
        /// Maps a manifest path with forward slashes to a full path and throws if it resolves
        /// outside ClientDir, e.g. "../x.dll". Requiring the separator after the root also rejects
        /// the root itself and sibling folders sharing its name as a prefix.
        /// </summary>
        private static string LocalPath(string rel)
        {
            string full = Path.GetFullPath(Path.Combine(Cfg.ClientDir,
                rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(Path.GetFullPath(Cfg.ClientDir) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ruta no valida en la lista: " + rel);
            return full;
        }

        public static void EnsureClientDir() => Directory.CreateDirectory(Cfg.DataDir);

        /// <summary>
        /// fullCheck ignores the hash cache and rehashes every matching-size file. Ok ends true
        /// when everything matches or was downloaded, or when the manifest is unusable but a client
        /// is already installed.
        /// </summary>
        public async Task<UpdateResult> Run(bool fullCheck)
        {
            var res = new UpdateResult();
            EnsureClientDir();
            Report(new Avance { Estado = "Buscando actualizaciones..." }, force: true);

            Manifest man;
            try { man = await Cfg.GetJson<Manifest>(Cfg.UrlCliente, 20); }
            catch
            {
                // Ok mirrors ClientInstalled so an existing install can still be played when the
                // server is unreachable.
                res.Message = ClientInstalled
                    ? "No se pudo revisar si hay actualizaciones. Puedes jugar con lo que ya tienes."
                    : "No se pudo conectar con el servidor para descargar el cliente. Revisa tu internet y presiona el boton de actualizar.";
                res.Ok = ClientInstalled;
                return res;
            }
            if (man?.files == null || man.files.Count == 0)
            {
                res.Message = ClientInstalled
                    ? "El servidor aun no publica el cliente para el launcher."
                    : "El cliente todavia no esta publicado. Intenta mas tarde.";
                res.Ok = ClientInstalled;
                return res;
            }
            res.Version = man.version;

            var state = LocalState.Load();
            // The full client size drives both the zip threshold and FindChanged's progress
            // fraction.
            long totalBytes = man.files.Sum(f => f.s);
            // Hashing runs on the thread pool to keep the caller's context responsive.
            var need = await Task.Run(() => FindChanged(man, state, fullCheck, totalBytes));
            long needBytes = need.Sum(f => f.s);

            if (need.Count == 0)
            {
                // Saving here also persists the hashes FindChanged just cached.
                state.version = man.version;
                state.Save();
                res.Ok = true;
                return res;
            }

            // Cliente abierto y hay algo que actualizar: hay que esperar a que cierre, no reintentar a la fuerza.
            if (ClientRunning())
            {
                res.NeedsCloseGame = true;
                res.Message = "Hay una actualizacion. Cierra todas las ventanas del juego y presiona el boton de actualizar.";
                return res;
            }

            // Si hay muchos archivos o pesan más del 60% del cliente, el .zip entero es más barato que
            // la descarga archivo por archivo.
            if (!string.IsNullOrWhiteSpace(man.zip) && (need.Count > 1500 || needBytes > totalBytes * 0.6))
            {
                try
                {
                    await InstallFromZip(man.zip);
                    // Extraction gives files new write times, so the cache misses and they are
                    // rehashed; whatever the zip didn't fix is downloaded one by one below.
                    need = await Task.Run(() => FindChanged(man, state, false, totalBytes));
                    needBytes = need.Sum(f => f.s);
                }
                catch (Exception)
                {
                    // si falla el zip seguimos con la descarga archivo por archivo
                }
            }

            var bad = need.Count > 0 ? await DownloadFiles(need, needBytes, state) : null;
            // On failure the state is still saved so completed downloads are remembered, but the
            // version is left unchanged.
            if (bad != null) { state.Save(); res.Message = bad; return res; }

            state.version = man.version;
            state.Save();
            res.Ok = true;
            return res;
        }

        /// <summary>
        /// A file is unchanged only if it exists, its length equals the manifest size and its hash
        /// matches. A cached hash is reused when fullCheck is off and the recorded size and write
        /// ticks both match; otherwise the file is hashed and the cache refreshed. A hashing error
        /// doesn't abort the scan.
        /// </summary>
        private List<ManifestFile> FindChanged(Manifest man, LocalState state, bool fullCheck, long totalBytes)
        {
            var need = new List<ManifestFile>();
            long hechos = 0;
            int i = 0;
            foreach (var f in man.files)
            {
                i++;
                string rutaLocal = LocalPath(f.p);
                var fi = new FileInfo(rutaLocal);
                bool igual = false;
                if (fi.Exists && fi.Length == f.s)
                {
                    long ticks = fi.LastWriteTimeUtc.Ticks;
                    string sha = null;
                    if (!fullCheck && state.files.TryGetValue(f.p, out var lf) && lf.s == fi.Length && lf.t == ticks && !string.IsNullOrEmpty(lf.h))
                        sha = lf.h;
                    if (sha == null)
                    {
                        try { sha = Cfg.Sha256File(rutaLocal); state.files[f.p] = new LocalFile { s = fi.Length, t = ticks, h = sha }; }
                        catch { sha = ""; }
                    }
                    igual = string.Equals(sha, f.h, StringComparison.OrdinalIgnoreCase);
                }
                if (!igual) need.Add(f);
                // Progress counts scanned bytes, whether or not the file needs downloading.
                hechos += f.s;
                Report(new Avance { Estado = $"Revisando archivos... ({i}/{man.files.Count})", Archivo = f.p, Archivo01 = 1, Total01 = totalBytes > 0 ? (double)hechos / totalBytes : 1 });
            }
            // Forced so the final 100% isn't swallowed by the 90 ms throttle.
            Report(new Avance { Estado = "Revisando archivos...", Total01 = 1, Archivo01 = 1 }, true);
            return need;
        }

        /// <summary>Baja el .zip con todo el cliente y lo extrae sobre la carpeta. Sobrescribe
        /// únicamente archivos, con lo que lo que el usuario haya creado de más se conserva.</summary>
        private async Task InstallFromZip(string zipRel)
        {
            string zipPath = Path.Combine(Cfg.DataDir, "cliente_descarga.zip");
            string url = Cfg.BaseUrl + Cfg.EscapePath(zipRel.TrimStart('/'));
            using (var resp = await Cfg.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // With no Content-Length, len is 0 and both fractions stay at 0.
                long len = resp.Content.Headers.ContentLength ?? 0;
                var sw = Stopwatch.StartNew();
                long got = 0;
                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    byte[] buf = new byte[65536]; int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        await fs.WriteAsync(buf, 0, n);
                        got += n;
                        // Elapsed time is floored at 0.5 s so early speed isn't inflated: 1 MB
                        // after 0.1 s shows 2 MB/s, not 10.
                        double s = Math.Max(0.5, sw.Elapsed.TotalSeconds);
                        Report(new Avance
                        {
                            Estado = len > 0 ? "Descargando el cliente por primera vez... " + Cfg.Mb(got) + " de " + Cfg.Mb(len) : "Descargando el cliente por primera vez... " + Cfg.Mb(got),
                            Archivo = Path.GetFileName(zipRel),
                            Archivo01 = len > 0 ? (double)got / len : 0,
                            Total01 = len > 0 ? (double)got / len * 0.8 : 0,
                            Velocidad = Cfg.Mb((long)(got / s)) + "/s"
                        });
                    }
                }
            }

            await Task.Run(() =>
            {
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    // Entries with an empty Name are directory entries and are skipped.
                    var entradas = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                    int hechos = 0;
                    foreach (var e in entradas)
                    {
                        hechos++;
                        string rel = e.FullName.Replace('\\', '/');
                        int slash = rel.IndexOf('/');
                        // Strips the first path segment, e.g. "Cliente/data/a.pak" becomes
                        // "data/a.pak"; an entry without a slash keeps its name.
                        if (slash >= 0) rel = rel.Substring(slash + 1); // quita la carpeta raíz del zip
                        if (rel.Length == 0) continue;
                        // The zip's executable is renamed to the configured client exe name.
                        if (rel.Equals("Game Client.exe", StringComparison.OrdinalIgnoreCase)) rel = Cfg.ClientExe;
                        // An entry escaping the folder throws here, ending extraction; Run catches
                        // it and falls back to per-file download.
                        string destino = LocalPath(rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        // Clearing attributes such as read-only lets the overwrite succeed.
                        try { if (File.Exists(destino)) File.SetAttributes(destino, FileAttributes.Normal); } catch { }
                        e.ExtractToFile(destino, overwrite: true);
                        // With 50 of 200 entries done, the total is 0.8 + 0.2 * 50 / 200 = 0.85.
                        Report(new Avance { Estado = $"Instalando archivos... ({hechos}/{entradas.Count})", Archivo = rel, Archivo01 = 1, Total01 = 0.8 + 0.2 * hechos / Math.Max(1, entradas.Count) });
                    }
                }
            });

            // Reached only after a successful extraction; if extraction throws, the zip stays in
            // DataDir.
            try { File.Delete(zipPath); } catch { }
        }

        /// <summary>
        /// The semaphore allows at most four downloads at a time, and the byte total is shared
        /// through Interlocked. After an error is recorded, tasks that get a slot afterwards return
        /// at once, while those already running finish. Returns null when every file succeeded.
        /// </summary>
        private async Task<string> DownloadFiles(List<ManifestFile> need, long needBytes, LocalState state)
        {
            long got = 0;
            var sw = Stopwatch.StartNew();
            string error = null;
            var gate = new SemaphoreSlim(4);
            var lockObj = new object();
            var tareas = need.Select(async f =>
            {
                await gate.WaitAsync();
                try
                {
                    if (error != null) return;
                    // lockObj serialises writes to state.files across the concurrent downloads.
                    string mensaje = await DownloadOne(f, needBytes, state, lockObj, sw, () => Interlocked.Read(ref got), n => Interlocked.Add(ref got, n));
                    if (mensaje != null) error = mensaje;
                }
                finally { gate.Release(); }
            }).ToList();
            await Task.WhenAll(tareas);
            return error;
        }

        /// <summary>
        /// Makes up to three attempts, each writing to a ".descarga" file beside the target and
        /// verifying its SHA-256 before the target is touched. Waits between attempts are 1.5 s
        /// after the first failure and 3 s after the second. Returns null on success or a message
        /// for the user.
        /// </summary>
        private async Task<string> DownloadOne(ManifestFile f, long needBytes, LocalState state, object lockObj, Stopwatch sw, Func<long> getGot, Func<long, long> addGot)
        {
            string local = LocalPath(f.p);
            string tmpPath = local + ".descarga";
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            // The first eight hash characters go into the query, so each file version gets a
            // distinct URL.
            string url = Cfg.UrlArchivos + Cfg.EscapePath(f.p) + "?h=" + f.h.Substring(0, Math.Min(8, f.h.Length));
            bool llego = false;
            for (int intento = 1; intento <= 3 && !llego; intento++)
            {
                long mine = 0;
                try
                {
                    using (var resp = await Cfg.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var src = await resp.Content.ReadAsStreamAsync())
                        using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            byte[] buf = new byte[65536]; int n;
                            while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                            {
                                await fs.WriteAsync(buf, 0, n);
                                mine += n;
                                long g = addGot(n);
                                double s = Math.Max(0.5, sw.Elapsed.TotalSeconds);
                                Report(new Avance { Estado = "Descargando actualizacion... " + Cfg.Mb(g) + " de " + Cfg.Mb(needBytes), Archivo = f.p, Archivo01 = f.s > 0 ? (double)mine / f.s : 1, Total01 = needBytes > 0 ? (double)g / needBytes : 1, Velocidad = Cfg.Mb((long)(g / s)) + "/s" });
                            }
                        }
                    }
                    if (!string.Equals(Cfg.Sha256File(tmpPath), f.h, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("llego danado");
                    llego = true;
                }
                catch (Exception ex)
                {
                    // Removes the failed attempt's bytes from the shared total so overall progress
                    // doesn't overshoot on retry.
                    addGot(-mine);
                    try { File.Delete(tmpPath); } catch { }
                    if (intento >= 3) return $"No se pudo descargar {f.p} ({ex.Message}). Revisa tu internet y presiona el boton de actualizar.";
                    await Task.Delay(1500 * intento);
                }
            }
            try
            {
                try { if (File.Exists(local)) File.SetAttributes(local, FileAttributes.Normal); } catch { }
                // The verified file replaces the target only now. Its cache entry takes the new
                // write time and the manifest hash, so the next FindChanged can skip rehashing it.
                File.Move(tmpPath, local, overwrite: true);
                var fi = new FileInfo(local);
                lock (lockObj) state.files[f.p] = new LocalFile { s = fi.Length, t = fi.LastWriteTimeUtc.Ticks, h = f.h };
                return null;
            }
            catch (Exception)
            {
                try { File.Delete(tmpPath); } catch { }
                // Only the move step reaches this message; download failures return from inside
                // the retry loop.
                return "No se pudo escribir " + f.p + ". Otro programa lo esta usando (el juego o el antivirus). Cierralo y presiona el boton de actualizar.";
            }
        }
    }

    /// <summary>Limpieza de la versión anterior del launcher al arrancar (substituir el .exe en uso
    /// no se puede, y se aparta a .old que aquí se borra en la corrida siguiente).</summary>
    public static class SelfUpdate
    {
        /// <summary>
        /// Errors are ignored; the .old file can be removed on a later start.
        /// </summary>
        public static void CleanOld()
        {
            try { string old = Cfg.ExePath + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }
        }

        /// <summary>Comprueba launcher.json y, si hay una versión nueva, reemplaza el .exe y lo
        /// vuelve a abrir.</summary>
        public static async Task<bool> Check(IProgress<Avance> ui)
        {
            LauncherInfo info;
            try { info = await Cfg.GetJson<LauncherInfo>(Cfg.UrlApp, 8); }
            catch { return false; }
            if (info == null || !Version.TryParse(info.version, out var remota)) return false;
            remota = new Version(remota.Major, remota.Minor, Math.Max(0, remota.Build));
            var local = new Version(Cfg.AppVersion.Major, Cfg.AppVersion.Minor, Math.Max(0, Cfg.AppVersion.Build));
            if (remota <= local) return false;

            string exe = Cfg.ExePath;
            string nuevo = exe + ".new";
            try
            {
                string url = Cfg.BaseUrl + "updater/launcher/app/" + Uri.EscapeDataString(info.file) + "?v=" + info.version;
                using (var resp = await Cfg.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    long len = resp.Content.Headers.ContentLength ?? 0;
                    long got = 0;
                    using (var src = await resp.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(nuevo, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        byte[] buf = new byte[65536]; int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await fs.WriteAsync(buf, 0, n);
                            got += n;
                            ui.Report(new Avance { Estado = "Actualizando el launcher a v" + info.version + "...", Archivo = info.file, Archivo01 = len > 0 ? (double)got / len : 0, Total01 = len > 0 ? (double)got / len : 0 });
                        }
                    }
                }
                // The hash is checked only when launcher.json supplies one.
                if (!string.IsNullOrEmpty(info.sha256) && !string.Equals(Cfg.Sha256File(nuevo), info.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("hash");

                // The running exe is renamed aside first, then the new file takes its name.
                File.Move(exe, exe + ".old", overwrite: true);
                File.Move(nuevo, exe, overwrite: true);
                // The restarted launcher receives "--actualizado" as its argument.
                Process.Start(new ProcessStartInfo(exe, "--actualizado") { UseShellExecute = false, WorkingDirectory = Cfg.AppDir });
                return true;
            }
            catch
            {
                try { if (File.Exists(nuevo)) File.Delete(nuevo); } catch { }
                // If the swap failed midway and the exe name is empty, the .old copy is moved
                // back.
                try { if (!File.Exists(exe) && File.Exists(exe + ".old")) File.Move(exe + ".old", exe); } catch { }
                return false;
            }
        }
    }
}
