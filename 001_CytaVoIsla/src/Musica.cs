using System;
using System.IO;
using System.Threading;
using System.Windows;
using Windows.Media.Control;

namespace CytaVo.Isla
{
    /// QUÉ ESTÁ SONANDO AHORA, CARÁTULA Y MANDO.
    /// Lee la sesión de medios del PROPIO Windows (GlobalSystemMediaTransportControls): funciona con
    /// Spotify, YouTube en el navegador, VLC, etc. Da título, artista, progreso, carátula y permite
    /// dar PLAY/PAUSA y pasar de canción. Sólo lectura + el mando (no analiza nada más).
    internal class Musica
    {
        private GlobalSystemMediaTransportControlsSessionManager gestor;
        private GlobalSystemMediaTransportControlsSession sesion;
        private int turno;          // evita carreras: si llega un cambio nuevo a mitad de leer, se descarta el viejo
        private string claveCaratula; // para no releer la carátula si no cambió
        private byte[] caratula;

        public event Action<EstadoMusica> Cambio;

        // Referencias estables para que add/remove manejen el MISMO delegado (sin fugas)
        private readonly Windows.Foundation.TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs> alCambiarCancion;
        private readonly Windows.Foundation.TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs> alCambiarEstado;
        private readonly Windows.Foundation.TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs> alCambiarTiempo;

        public Musica()
        {
            // Only a song change forces a new cover. Playback and timeline changes reuse the
            // cached one.
            alCambiarCancion = (s, e) => Leer(true);
            alCambiarEstado = (s, e) => Leer(false);
            alCambiarTiempo = (s, e) => Leer(false);
        }

        /// <summary>
        /// If RequestAsync fails, the error is swallowed and no changes are ever reported.
        /// </summary>
        public async void Iniciar()
        {
            try
            {
                gestor = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                gestor.CurrentSessionChanged += (s, e) => CambiarSesion();
                gestor.SessionsChanged += (s, e) => CambiarSesion();
                CambiarSesion();
            }
            catch { }
        }

        private void CambiarSesion()
        {
            GlobalSystemMediaTransportControlsSession nueva = null;
            try { nueva = gestor.GetCurrentSession(); } catch { }
            if (!Misma(nueva, sesion))
            {
                if (sesion != null)
                {
                    try
                    {
                        sesion.MediaPropertiesChanged -= alCambiarCancion;
                        sesion.PlaybackInfoChanged -= alCambiarEstado;
                        sesion.TimelinePropertiesChanged -= alCambiarTiempo;
                    }
                    catch { }
                }
                sesion = nueva;
                if (sesion != null)
                {
                    try
                    {
                        sesion.MediaPropertiesChanged += alCambiarCancion;
                        sesion.PlaybackInfoChanged += alCambiarEstado;
                        sesion.TimelinePropertiesChanged += alCambiarTiempo;
                    }
                    catch { }
                }
            }
            // This runs even when the session did not change, and with a null session it publishes
            // an empty state.
            Leer(true);
        }

        private static bool Misma(GlobalSystemMediaTransportControlsSession a, GlobalSystemMediaTransportControlsSession b)
        {
            if (a == null || b == null) return a == null && b == null;
            // Only the same session object counts as the same: another session of the same app (a
            // different browser tab, say) takes over the handlers and the buttons.
            return ReferenceEquals(a, b);
        }

        private async void Leer(bool conCaratula)
        {
            // Each read takes a new turn number, and only the most recent read raises Cambio, so a
            // slow cover download from an older call cannot overwrite newer state.
            int este = Interlocked.Increment(ref turno);
            var s = sesion;
            var estado = new EstadoMusica();
            if (s != null)
            {
                try
                {
                    estado.App = NombreApp(s.SourceAppUserModelId);

                    var pb = s.GetPlaybackInfo();
                    estado.Sonando = pb != null && pb.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

                    var tl = s.GetTimelineProperties();
                    if (tl != null)
                    {
                        // Both values are relative to StartTime. For example, start 10 s, position
                        // 70 s and end 250 s give 60 s of 240 s.
                        estado.Posicion = tl.Position - tl.StartTime;
                        estado.Duracion = tl.EndTime - tl.StartTime;
                        estado.Medida = tl.LastUpdatedTime.UtcDateTime;
                        // A timestamp before 2000 or more than a minute ahead of the clock is
                        // treated as unusable and replaced with the current time.
                        if (estado.Medida.Year < 2000 || estado.Medida > DateTime.UtcNow.AddMinutes(1)) estado.Medida = DateTime.UtcNow;
                    }

                    var prop = await s.TryGetMediaPropertiesAsync();
                    if (prop != null)
                    {
                        estado.Titulo = (prop.Title ?? "").Trim();
                        estado.Artista = (prop.Artist ?? "").Trim();
                        // A session with an empty or blank title reports Hay as false. It is set
                        // before the cover, so a cover that fails to load does not hide the song.
                        estado.Hay = estado.Titulo.Length > 0;
                        // Carátula: los emisores que no la dan NO lanzan, devuelven nulo
                        string clave = estado.App + "\x1" + estado.Titulo + "\x1" + estado.Artista;
                        // The cover is reused only on progress or state reads whose app, title and
                        // artist all match the last stored key. Song-change reads always fetch it
                        // again.
                        if (!conCaratula && clave == claveCaratula)
                            estado.Caratula = caratula; // misma canción y pediste progreso: reutilizo
                        else if (prop.Thumbnail != null)
                        {
                            using (var flujo = await prop.Thumbnail.OpenReadAsync())
                            using (var bytes = flujo.AsStreamForRead())
                            {
                                var memoria = new MemoryStream();
                                await bytes.CopyToAsync(memoria);
                                estado.Caratula = memoria.ToArray();
                            }
                            claveCaratula = clave;
                            caratula = estado.Caratula;
                        }
                        else { claveCaratula = clave; caratula = null; }
                    }
                }
                catch { }
            }

            // Any failure above still falls through to here, so listeners get a partly filled or
            // empty state rather than nothing.
            if (este != turno) return; // llegó un cambio nuevo mientras leía: este estado ya no vale
            var ev = Cambio;
            if (ev != null) ev(estado);
        }

        private static string NombreApp(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            string m = id.ToLowerInvariant();
            // The first match wins, so the order of these checks decides the name.
            if (m.Contains("spotify")) return "Spotify";
            if (m.Contains("chrome")) return "Chrome";
            if (m.Contains("msedge") || m.Contains("edge")) return "Edge";
            if (m.Contains("firefox")) return "Firefox";
            if (m.Contains("brave")) return "Brave";
            if (m.Contains("opera")) return "Opera";
            if (m.Contains("cytavo")) return "Navegador CytaVo";
            if (m.Contains("zunemusic") || m.Contains("media.player")) return "Reproductor multimedia";
            if (m.Contains("vlc")) return "VLC";
            if (m.Contains("deezer")) return "Deezer";
            if (m.Contains("music.ui") || m.Contains("applemusic")) return "Apple Music";
            // Título elegante: el ejecutable limpio y con mayúscula inicial
            string x = id;
            // An id such as "Pkg!App" becomes "App", and "C:\dir\foo.exe" becomes "Foo".
            int corte = x.LastIndexOf('!');
            if (corte >= 0) x = x.Substring(corte + 1);
            corte = x.LastIndexOf('\\');
            if (corte >= 0) x = x.Substring(corte + 1);
            if (x.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) x = x.Substring(0, x.Length - 4);
            if (x.Length > 0) x = char.ToUpper(x[0]) + x.Substring(1);
            return x;
        }

        // Mando multimedia (botones la barra)
        public async void Alternar()
        {
            // With no current session, this does nothing. Failures are swallowed.
            try { var s = sesion; if (s != null) await s.TryTogglePlayPauseAsync(); }
            catch { }
        }

        public async void Siguiente()
        {
            try { var s = sesion; if (s != null) await s.TrySkipNextAsync(); }
            catch { }
        }

        public async void Anterior()
        {
            try { var s = sesion; if (s != null) await s.TrySkipPreviousAsync(); }
            catch { }
        }
    }
}
