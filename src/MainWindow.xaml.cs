/*
 * Runs the launcher window. It routes updater progress into the status text and two progress bars.
 * On load it starts three independent backend reads (config, server status, news), then asks
 * SelfUpdate whether a newer launcher took over; if so the app shuts down, otherwise a quick
 * client update runs. The Update button repeats the update with a full hash check. Play and the
 * link buttons use the installed client folder and the most recently loaded remote config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TelmeLix
{
    /// <summary>La ventana del launcher: info del backend, actualizacion del cliente y boton de jugar.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by SelfUpdate.Check and every Updater this window creates, so all progress lands
        /// in the same controls.
        /// </summary>
        private readonly Progress<Avance> _progreso;
        /// <summary>
        /// Starts as a default instance, so the link buttons and CargarConfig have values even
        /// before or without a successful config request.
        /// </summary>
        private RemoteConfig _config = new();

        public MainWindow()
        {
            InitializeComponent();
            TxtVersion.Text = Cfg.AppVersionText;
            // Creado en el hilo de la UI, asi los reportes del updater llegan a los controles por el Dispatcher
            _progreso = new Progress<Avance>(a =>
            {
                TxtEstado.Text = a.Estado;
                TxtArchivo.Text = a.Archivo;
                TxtVelocidad.Text = a.Velocidad;
                BarArchivo.Value = a.Archivo01;
                BarTotal.Value = a.Total01;
            });
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            SelfUpdate.CleanOld();
            // La info del backend se carga aparte: nunca frena la actualizacion
            _ = CargarConfig();
            // The discarded tasks run alongside the update; a failed request leaves the default
            // text in place instead of stopping the update.
            _ = CargarEstado();
            _ = CargarNoticias();
            // El launcher nuevo ya se abrio con --actualizado: este se cierra
            if (await SelfUpdate.Check(_progreso)) { Application.Current.Shutdown(); return; }
            await Actualizar(false);
        }

        private async Task CargarConfig()
        {
            // If the request throws or returns null, the previous config, initially the default
            // one, stays in use.
            try { _config = await Cfg.GetJson<RemoteConfig>(Cfg.UrlConfig) ?? _config; } catch { }
            TxtTituloNoticias.Text = _config.titulo_noticias;
            TxtTextoVersion.Text = _config.texto_version;
            BtnDiscord.Visibility = string.IsNullOrEmpty(_config.link_discord) ? Visibility.Collapsed : Visibility.Visible;
            // The logo path is resolved against BaseUrl, so a relative value like
            // "launcher/logo.png" becomes BaseUrl followed by that path.
            ImgLogo.Source = new BitmapImage(new Uri(new Uri(Cfg.BaseUrl), _config.logo));
        }

        private async Task CargarEstado()
        {
            bool online = false;
            // The server counts as online only when the response is non-null and its online flag
            // is true; any exception means offline.
            try { online = (await Cfg.GetJson<EstadoServidor>(Cfg.UrlEstado))?.online == true; } catch { }
            TxtServidor.Text = online ? "Servidor: en linea" : "Servidor: fuera de linea";
        }

        private async Task CargarNoticias()
        {
            try { ListaNoticias.ItemsSource = await Cfg.GetJson<List<NewsItem>>(Cfg.UrlNoticias); } catch { }
        }

        private async Task Actualizar(bool fullCheck)
        {
            // Both buttons are disabled so a second update can't start while this one is writing
            // files.
            BtnJugar.IsEnabled = false;
            BtnActualizar.IsEnabled = false;
            try
            {
                var res = await new Updater(_progreso).Run(fullCheck);
                // An empty Message means a plain success; otherwise the message is shown even when
                // Ok is true, for example when the check failed but a client is already installed.
                TxtEstado.Text = string.IsNullOrEmpty(res.Message) ? "Listo para jugar (cliente " + res.Version + ")." : res.Message;
                BtnJugar.IsEnabled = res.Ok;
            }
            catch (Exception ex)
            {
                // On an exception, Play stays disabled because it was turned off before the try.
                TxtEstado.Text = "Error al actualizar: " + ex.Message;
            }
            // Re-enabled in every path so the user can retry.
            BtnActualizar.IsEnabled = true;
        }

        // Revision completa: vuelve a calcular el hash de cada archivo
        private async void BtnActualizar_Click(object sender, RoutedEventArgs e) => await Actualizar(true);

        private void BtnJugar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(Cfg.ClientDir, Cfg.ClientExe)) { WorkingDirectory = Cfg.ClientDir });
            }
            catch (Exception ex)
            {
                TxtEstado.Text = "No se pudo abrir el juego: " + ex.Message;
            }
        }

        private void BtnWeb_Click(object sender, RoutedEventArgs e) => Abrir(_config.link_web);
        private void BtnRegistro_Click(object sender, RoutedEventArgs e) => Abrir(_config.link_registro);
        private void BtnDiscord_Click(object sender, RoutedEventArgs e) => Abrir(_config.link_discord);

        // Abre el link en el navegador predeterminado
        private static void Abrir(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
