/*
 * Adds the window's extras: weather in the header and the resting layer, a clock and logo while
 * idle, a chip for device and privacy alerts, a colored privacy dot, a moon, a clipboard history
 * and a mirrored camera preview. IniciarExtras subscribes to the weather, device and camera
 * events, and the weather and camera events are posted to the Dispatcher. CadaSegundoExtras polls
 * camera and microphone use and prunes old clips. MetasExtras sets animation targets and switches
 * the camera on or off, and DibujarExtras places the dot, moon and logo each frame. The recortes
 * list holds at most 12 clips, and the ignorarCopia flag lets the window skip its own copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CytaVo.Isla
{
    partial class Isla : Window
    {
        // Largo total de una figura, ya aplanada en segmentos rectos.
        static double Largo(Geometry g)
        {
            // Flattening with an absolute tolerance of 0.4 turns curves into straight pieces, so
            // summing straight distances approximates the true length.
            var plana = g.GetFlattenedPathGeometry(0.4, ToleranceType.Absolute);
            double largo = 0;
            foreach (var fig in plana.Figures)
            {
                // p is the pen position, and each measured piece runs from p to the next point.
                var p = fig.StartPoint;
                foreach (var seg in fig.Segments)
                {
                    // Only polyline and line segments are measured; any other segment adds nothing
                    // and leaves p where it was.
                    var poli = seg as PolyLineSegment;
                    if (poli != null)
                    {
                        foreach (var q in poli.Points) { largo += (q - p).Length; p = q; }
                        continue;
                    }
                    var lin = seg as LineSegment;
                    if (lin != null) { largo += (lin.Point - p).Length; p = lin.Point; }
                }
            }
            return largo;
        }

        /// <summary>
        /// Each read calls Logo() again, so every read yields a new result.
        /// </summary>
        public static ImageSource LogoCompleto { get { return Logo(); } }

        // El texto del logo (null si no se puede leer).
        public static ImageSource LogoTexto(bool fondoOscuro)
        {
            // OnLoad reads the whole stream during EndInit and Freeze makes the bitmap read-only.
            // A missing resource (null stream) or a decode error ends in the catch and returns
            // null.
            try
            {
                var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(fondoOscuro ? "logo-inerte.png" : "logo-claro.png");
                var b = new BitmapImage();
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.StreamSource = s;
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Always loads the dark-background image, the same one LogoTexto(true) picks.
        /// </summary>
        public static ImageSource LogoGrande
        {
            get
            {
                try
                {
                    var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo-inerte.png");
                    var b = new BitmapImage();
                    b.BeginInit();
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.StreamSource = s;
                    b.EndInit();
                    b.Freeze();
                    return b;
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Builds the resting layer. The logo is centered later by DibujarExtras, the clock sits at
        /// the left and the weather group at the right, hidden until RefrescarReposo decides to
        /// show it.
        /// </summary>
        void ArmarReposo()
        {
            capaReposo = NuevaCapa(ReAncho, Fila, true);
            logoInerte = new Image { Height = InerteAlto, Width = InerteAlto * InerteProporcion, Stretch = Stretch.Uniform, IsHitTestVisible = false };
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo-inerte.png");
                // Decoding at 80 pixels high keeps the bitmap small. If loading fails the catch
                // leaves logoInerte with no source.
                b.DecodePixelHeight = 80;
                b.EndInit();
                b.Freeze();
                logoInerte.Source = b;
            }
            catch (Exception) { }
            RenderOptions.SetBitmapScalingMode(logoInerte, BitmapScalingMode.HighQuality);
            capaReposo.G.Children.Add(logoInerte);
            horaReposo = Piezas.Texto(13, FontWeights.SemiBold, Colors.White, 60);
            Piezas.Poner(capaReposo.G, horaReposo, 16, 8);
            climaReposo = new StackPanel { Orientation = Orientation.Horizontal, IsHitTestVisible = false };
            iconoReposo = new Grid { Width = 15, Height = 15, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            tempReposo = new TextBlock { FontFamily = Piezas.Inter, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            climaReposo.Children.Add(iconoReposo);
            climaReposo.Children.Add(tempReposo);
            Canvas.SetRight(climaReposo, 16);
            Canvas.SetTop(climaReposo, 8);
            capaReposo.G.Children.Add(climaReposo);
            climaReposo.Visibility = Visibility.Hidden;
            RefrescarReposo();
        }
        /// <summary>
        /// The null check makes calls made before ArmarReposo do nothing.
        /// </summary>
        void RefrescarReposo()
        {
            if (horaReposo == null) return;
            // "H:mm" is 24-hour time with no leading zero on the hour, e.g. 9:05 or 21:40. The
            // text is only assigned when it changes.
            var h = DateTime.Now.ToString("H:mm", Es);
            if (horaReposo.Text != h) horaReposo.Text = h;

            // con no molestar la hora se corre a la derecha.
            Canvas.SetLeft(horaReposo, Interruptores.NoMolestar ? 34 : 16);

            bool muestra = clima.Hay && Interruptores.Activo("clima");
            climaReposo.Visibility = muestra ? Visibility.Visible : Visibility.Hidden;
            // Uses the same condition as the privacy dot's target in MetasExtras. The dot is drawn
            // near the right edge, so the weather moves from 16 to 30 to leave it room.
            Canvas.SetRight(climaReposo, usoCamara != null || usoMicro != null || HayIncognito ? 30 : 16);

            RefrescarInsignia();

            if (!muestra) return;
            // Math.Round rounds halves to even, so 21.5 gives "22°" and 22.5 also gives "22°".
            var temp = Math.Round(clima.Temp) + "°";
            // Tag keeps the last icon string, so the icon is only rebuilt when the temperature
            // text or the icon changes.
            if (tempReposo.Text != temp || iconoReposo.Tag as string != clima.Icono)
            {
                tempReposo.Text = temp;
                iconoReposo.Children.Clear();
                iconoReposo.Children.Add(Piezas.Icono(null, clima.Icono, 15, Brushes.White, 1.9));
                iconoReposo.Tag = clima.Icono;
            }
        }

        // que cuenta de correo se sincronizo en este computador ("" si ninguna).
        public static bool CorreoConectado { get { return Correo.Cuenta.Length > 0; } }
        public static string CuentaCorreo { get { return Correo.Cuenta; } }

        void ArmarCabecera(Canvas g)
        {
            // The logo is 8 high and its width follows LogoProporcion, so the image is not
            // distorted.
            var logo = new Image { Source = Logo(), Height = 8, Width = 8 * LogoProporcion, Stretch = Stretch.Uniform, IsHitTestVisible = false };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            Piezas.Poner(g, logo, 15, 18);

            // The weather icon and text start hidden at x = -400. The icon holds a placeholder
            // path until RefrescarClima swaps in the real one.
            iconoClima = Piezas.Poner(g, Piezas.Icono(null, "M12,12 H12.1", 17, Brushes.White, 1.8), -400, 13);
            textoClima = Piezas.Poner(g, Piezas.Texto(12.5, FontWeights.SemiBold, Colors.White, 40), -400, 13);
            iconoClima.Visibility = textoClima.Visibility = Visibility.Hidden;

            // The search and settings buttons are each 30 wide and placed 32 apart, at x = 590 and
            // x = 622.
            Piezas.Poner(g, Piezas.BotonRedondo(null, Piezas.Lupa, 30, 15, 0, AbrirBuscador), 590, 7);
            Piezas.Poner(g, Piezas.BotonRedondo(null, IcEngranaje, 30, 17, 0, () => VentanaAjustes.Mostrar(this)), 622, 7);
        }

        void ArmarChip()
        {
            capaChip = NuevaCapa(380, 38, false);
            chipIcono = Piezas.Poner(capaChip.G, new Grid { Width = 19, Height = 19 }, 16, 10);
            chipIzq = Piezas.Poner(capaChip.G, Piezas.Texto(13.5, FontWeights.SemiBold, Colors.White, 190), 44, 10);
            // The right text spans x 214 to 364, which leaves the same 16 margin on the right as
            // the icon has on the left.
            chipDer = Piezas.Poner(capaChip.G, Piezas.Texto(13, FontWeights.Medium, Piezas.Gris, 150), 214, 10.5);
            chipDer.TextAlignment = TextAlignment.Right;
            ArmarReposo();
            ArmarNavegador();
            // La luna del no molestar.
            luna = Piezas.Poner(capa, Piezas.Icono(IcLuna, null, 13, Piezas.Pincel(Violeta), 1.5), 0, 0);
            capa.Children.Add(punto);
            todos.Add(fPunto);
        }

        void ArmarCopiado(Canvas h)
        {
            // The cards form two columns: x = 24 + (i % 2) × 312 and y = 48 + (i / 2) × 52. For
            // example, i = 3 lands at (336, 100).
            for (int i = 0; i < tarjetas.Length; i++)
            {
                // n copies the loop index so each card's handler keeps its own position.
                int n = i;
                var lin = new Canvas { Width = 300, Height = 44 };
                tarjetaTexto[i] = Piezas.Poner(lin, Piezas.Texto(12.5, FontWeights.Medium, Colors.White, 276), 12, 6);
                tarjetaHora[i] = Piezas.Poner(lin, Piezas.Texto(11, FontWeights.Normal, Piezas.Gris, 276), 12, 24);
                tarjetas[i] = Piezas.Poner(h, new Border
                {
                    Width = 300, Height = 44, CornerRadius = new CornerRadius(10),
                    Background = Piezas.Pincel(Piezas.Gris2), Child = lin
                }, 24 + (i % 2) * 312, 48 + (i / 2) * 52);
                Piezas.Tocable(tarjetas[i], null, 0, () => CopiarDeNuevo(n));
            }
            // The empty message is centered across the full width AbAncho. PintarCopiado decides
            // when it shows.
            copiadoVacio = Piezas.Poner(h, Piezas.Texto(13, FontWeights.Medium, Piezas.Gris, AbAncho), 0, 116);
            copiadoVacio.TextAlignment = TextAlignment.Center;
            copiadoVacio.Text = "Lo que copies aparecerá aquí";
            PintarCopiado();
        }

        void ArmarCamara(Canvas h)
        {
            // The preview is 288 × 162, a 16:9 frame. It shows a gray fill until MostrarCuadro
            // puts in a bitmap.
            camaraVista = Piezas.Poner(h, new Rectangle { Width = 288, Height = 162, RadiusX = 20, RadiusY = 20, Fill = Piezas.Pincel(Piezas.Gris2) }, 186, 44);
            camaraMensaje = Piezas.Poner(h, Piezas.Texto(12.5, FontWeights.Medium, Piezas.Gris, 288), 186, 117);
            camaraMensaje.TextAlignment = TextAlignment.Center;
            camaraMensaje.Text = "Encendiendo la cámara…";
        }

        void IniciarExtras()
        {
            // Weather changes are posted to the window's Dispatcher with BeginInvoke, and
            // clima.Revisar(true) asks for data right away.
            clima.Cambio += () => Dispatcher.BeginInvoke(new Action(RefrescarClima));
            clima.Revisar(true);

            // n is the device name and c tells whether it connected. Headphones get their own
            // icon, and the icon is blue on connect and gray on disconnect.
            aparatos.Cambio += (n, c) => Alertar(new Alerta
            {
                Tipo = "chip",
                Icono = Aparatos.SonAudifonos(n) ? IcAudifonos : IcBluetooth,
                ColorIcono = c ? Piezas.Azul : Piezas.Gris,
                Izq = c ? "Conectado" : "Desconectado",
                Der = n
            });
            aparatos.Iniciar();

            // Each frame is posted to the Dispatcher, and MostrarCuadro signals camara.Listo when
            // it is done with it.
            camara.Cuadro += (px, w, h) => Dispatcher.BeginInvoke(new Action(() => MostrarCuadro(px, w, h)));
            // If registering for clipboard changes fails, the error is ignored.
            try { AddClipboardFormatListener(miVentana); } catch (Exception) { }
        }

        void CadaSegundoExtras(Stopwatch sw)
        {
            // Marca records time against sw after each step, so each extra gets its own timing
            // mark.
            clima.Revisar(false);
            Marca("clima", sw);

            // Quien usa la camara y el microfono se mira cada 3 segundos.
            string cam = usoCamara, mic = usoMicro;
            // On the ticks in between, the last values carry over. On every third tick both are
            // reset to null first, so turning the switch off clears them within three seconds.
            if (++vueltaPrivacidad % 3 == 0)
            {
                mic = null; cam = null;
                if (Interruptores.Activo("privacidad"))
                {
                    cam = Privacidad.EnUso("webcam");
                    mic = Privacidad.EnUso("microphone");
                }
            }
            Marca("camaraMicrofono", sw);

            // An alert fires only when use changes from none to some. The camera has priority, and
            // no microphone alert appears while the camera is also in use.
            if (cam != null && usoCamara == null)
                Alertar(new Alerta { Tipo = "chip", Icono = IcCamara, ColorIcono = Piezas.Verde,
                    Izq = "Cámara en uso", Der = cam });

            else if (mic != null && usoMicro == null && cam == null)
                Alertar(new Alerta { Tipo = "chip", Icono = IcMicro, ColorIcono = Piezas.Naranja,
                    Izq = "Micrófono en uso", Der = mic });

            // Stored only after the comparisons, so the next tick compares against this tick's
            // result.
            usoCamara = cam;
            usoMicro = mic;

            // lo sensible se borra solo del historial a los 2 minutos.
            if (recortes.RemoveAll(r => (DateTime.Now - r.Hora).TotalMinutes > (r.Sensible ? 2 : 60)) > 0)
                PintarCopiado();

            RefrescarReposo();
        }

        bool MetasExtras(bool enCurso)
        {
            // Every Apuntar call must run, so results are combined with | rather than ||, and the
            // method returns true if any value still moves.
            bool mueve = fPunto.Apuntar(usoCamara != null || usoMicro != null || HayIncognito ? 1 : 0);
            // The resting layer only shows while enCurso is true and there is no music, no active
            // timer and no download.
            mueve = mueve | capaReposo.F.Apuntar(enCurso && !HayMusica() && !temporizador.Activo && DescargaEnCurso == null ? 1 : 0);
            // While the panel is open or searching, no alert counts, so the chip stays hidden.
            var ea = abierta || buscando ? null : alerta;
            mueve = mueve | capaChip.F.Apuntar(ea != null && ea.Tipo == "chip" ? 1 : 0);

            // The camera runs only with the panel open on tab 5, not searching, with the camera
            // switch on and modoFotos off.
            bool camaraPide = abierta && !buscando && pestana == 5
                && Interruptores.Activo("camara") && !modoFotos;
            if (camaraPide && !camara.Encendida)
            {
                camaraMensaje.Text = "Encendiendo la cámara…";
                camaraMensaje.Visibility = Visibility.Visible;
                camara.Encender();
            }
            else if (!camaraPide && camara.Encendida)
            {
                camara.Apagar();
                // Dropping the bitmap makes the next MostrarCuadro create a new one and hide the
                // message again.
                camaraImagen = null;
                camaraVista.Fill = Piezas.Pincel(Piezas.Gris2);
            }
            // A switched-off camera shows its own message first; otherwise a non-empty
            // camara.Error is shown.
            if (pestana == 5 && !Interruptores.Activo("camara"))
            {
                camaraMensaje.Text = "El espejo de cámara está apagado en Ajustes.";
                camaraMensaje.Visibility = Visibility.Visible;
            }
            else if (pestana == 5 && camara.Error.Length > 0)
            {
                camaraMensaje.Text = camara.Error;
                camaraMensaje.Visibility = Visibility.Visible;
            }
            return mueve;
        }

        void DibujarExtras(double w, double h)
        {
            // The dot fades as the open and search layers appear. For example, fPunto at 1 and
            // capaAbierta at 0.5 give 0.5.
            double vis = Lim(fPunto.Valor) * (1 - Lim(capaAbierta.F.Valor)) * (1 - Lim(capaBuscar.F.Valor));
            // When an alert exists and neither camera nor microphone is in use, the dot is hidden.
            if (usoCamara == null && usoMicro == null && alerta != null) vis = 0;
            // Colors in order: green for camera, then orange for microphone, otherwise violet.
            punto.Fill = Piezas.Pincel(usoCamara != null ? Piezas.Verde :
                (usoMicro != null ? Piezas.Naranja : Violeta));
            punto.Opacity = vis;
            punto.Visibility = vis > 0.01 ? Visibility.Visible : Visibility.Hidden;
            // The island is centered at Cx with width w, so the dot sits 14 in from its right
            // edge. Its height is centered in at most 36; for h = 120 the top is 18 − 3.5 = 14.5.
            Canvas.SetLeft(punto, Cx + w / 2 - 14);
            Canvas.SetTop(punto, Math.Min(h, 36) / 2 - 3.5);

            bool hayLuna = Interruptores.NoMolestar && !HayMusica() && !temporizador.Activo;
            // The moon follows the logo's fade, but only with do-not-disturb on and no music or
            // timer.
            double lu = hayLuna ? Lim(fLogo.Valor) : 0;
            luna.Opacity = lu;
            luna.Visibility = lu > 0.01 ? Visibility.Visible : Visibility.Hidden;
            Canvas.SetLeft(luna, Cx - w / 2 + 14);

            Canvas.SetLeft(logoInerte, (capaReposo.G.Width - logoInerte.Width) / 2);
            Canvas.SetTop(logoInerte, (Math.Min(h, 36) - InerteAlto) / 2);
            // The current logo opacity is scaled down as the resting layer appears. Multiplying
            // its value by 1.4 makes the logo fade out ahead of the layer.
            logo.Opacity = logo.Opacity * (1 - Lim(capaReposo.F.Valor * 1.4));
            Canvas.SetTop(luna, (Math.Min(h, 36) - 13) / 2);
        }

        void RefrescarClima()
        {
            bool hay = clima.Hay && Interruptores.Activo("clima");
            iconoClima.Visibility = textoClima.Visibility = Visibility.Hidden;
            if (!hay) { RefrescarReposo(); return; }
            // A visual can have only one parent, so the path is detached from the new container
            // before it goes into iconoClima.
            var ic = Piezas.Icono(null, clima.Icono, 17, Brushes.White, 1.8);
            var ruta = ic.Child;
            ic.Child = null;
            iconoClima.Child = ruta;
            textoClima.Text = Math.Round(clima.Temp) + "°";
            RefrescarReposo();
        }

        public string TextoClima
        {
            get
            {
                // Without data, it shows the place if one is known. With data, it reads like "22°
                // · despejado · máx 25° mín 14° · place".
                if (!clima.Hay) return clima.Lugar.Length > 0 ? clima.Lugar : "Todavía sin datos.";
                return Math.Round(clima.Temp) + "° · " + clima.Descripcion + " · máx " + Math.Round(clima.Max)
                    + "° mín " + Math.Round(clima.Min) + "° · " + clima.Lugar;
            }
        }
        public void ActualizarClima() { clima.Revisar(true); }

        // Llamado desde la ventana de ajustes apenas cambia algo.
        public void AplicarAjustes()
        {
            // Calls from another thread are re-sent to the UI thread, and the rest runs there.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(AplicarAjustes)); return; }
            RefrescarClima();
            RefrescarReposo();

            // Apenas se prende el clima, se consulta.
            if (Interruptores.Activo("clima") && !clima.Hay) clima.Revisar(true);
            // Turning the history off also clears the stored clips at once.
            if (!Interruptores.Activo("portapapeles"))
            {
                recortes.Clear();
                PintarCopiado();
            }
            Refrescar();
            Metas();
            Animar();
        }

        void PintarChip(Alerta a)
        {
            // The icon is rebuilt on each call, with the alert's color and a 19-pixel size.
            chipIcono.Children.Clear();
            chipIcono.Children.Add(Piezas.Icono(null, a.Icono, 19, Piezas.Pincel(a.ColorIcono), 1.9));
            chipIzq.Text = a.Izq;
            chipDer.Text = a.Der;
        }

        // ------------------------------------------------ portapapeles -- //

        void AlCopiar()
        {
            if (!Interruptores.Activo("portapapeles")) return;
            // CopiarDeNuevo sets this flag, so the one notification caused by the window's own
            // copy is skipped.
            if (ignorarCopia)
            {
                ignorarCopia = false;
                return;
            }
            try
            {
                // These are the clipboard formats Windows apps use to ask monitors and history to
                // ignore their data.
                if (Clipboard.ContainsData("ExcludeClipboardContentFromMonitorProcessing")
                    || Clipboard.ContainsData("Clipboard Viewer Ignore"))
                    return; // la aplicación pidió que no se use

                if (Clipboard.ContainsData("CanIncludeInClipboardHistory"))
                {
                    var s = Clipboard.GetData("CanIncludeInClipboardHistory") as MemoryStream;
                    // CanIncludeInClipboardHistory holds a 32-bit value; zero means the source
                    // excludes the data from history.
                    if (s != null && s.Length >= 4 && BitConverter.ToInt32(s.ToArray(), 0) == 0)
                        return; // windows la excluye del historial
                }
                if (!Clipboard.ContainsText()) return;
                string t = Clipboard.GetText();
                if (String.IsNullOrWhiteSpace(t)) return;
                // Long text is cut to its first 5000 characters before storing.
                if (t.Length > 5000) t = t.Substring(0, 5000);

                // Any equal clip is removed first, so copying something again moves it to the top
                // instead of duplicating it.
                recortes.RemoveAll(r => r.Texto == t);
                recortes.Insert(0, new Recorte { Texto = t, Hora = DateTime.Now, Sensible = Recorte.PareceSecreto(t) });
                while (recortes.Count > 12) recortes.RemoveAt(recortes.Count - 1);
                PintarCopiado();
                // Clips that look secret are not passed to AlCopiarEnlace.
                if (!recortes[0].Sensible) AlCopiarEnlace(t);
            }
            catch (Exception) { }
        }

        void PintarCopiado()
        {
            // Returns while the cards are not built yet, i.e. before ArmarCopiado.
            if (tarjetas[0] == null) return;
            for (int i = 0; i < tarjetas.Length; i++)
            {
                bool tiene = i < recortes.Count;
                tarjetas[i].Visibility = tiene ? Visibility.Visible : Visibility.Hidden;
                if (!tiene) continue;
                // Resetting the background undoes the blue that CopiarDeNuevo sets.
                tarjetas[i].Background = Piezas.Pincel(Piezas.Gris2);
                if (recortes[i].Sensible)
                {
                    tarjetaTexto[i].Text = "••••••••••  (parece una contraseña o un código)";
                    tarjetaHora[i].Text = "Se borra sola en 2 min · toca para copiar";
                }
                else
                {
                    // Runs of whitespace collapse to one space, so "a\n\n  b" shows as "a b".
                    tarjetaTexto[i].Text = Regex.Replace(recortes[i].Texto.Trim(), @"\s+", " ");
                    tarjetaHora[i].Text = Hace(recortes[i].Hora) + " · toca para copiar";
                }
            }
            copiadoVacio.Visibility = recortes.Count == 0 ? Visibility.Visible : Visibility.Hidden;
            copiadoVacio.Text = Interruptores.Activo("portapapeles")
                ? "Lo que copies aparecerá aquí" : "El historial está apagado en Ajustes.";
        }

        /// <summary>
        /// Examples: 30 s gives "Recién", 59.9 min gives "Hace 59 min", 90 min gives "Hace 1 h",
        /// and two days gives the day and short month in the Es culture.
        /// </summary>
        static string Hace(DateTime h)
        {
            var d = DateTime.Now - h;
            if (d.TotalMinutes < 1) return "Recién";
            if (d.TotalMinutes < 60) return "Hace " + (int)d.TotalMinutes + " min";
            if (d.TotalHours < 24) return "Hace " + (int)d.TotalHours + " h";
            return h.ToString("d MMM", Es);
        }

        void CopiarDeNuevo(int n)
        {
            // The list can shrink after the cards were drawn, so an index past its end does
            // nothing.
            if (n >= recortes.Count) return;
            try
            {
                // The flag is set before SetText so the resulting notification is skipped. It is
                // cleared again if copying fails, so the next real copy is not lost.
                ignorarCopia = true;
                Clipboard.SetText(recortes[n].Texto);
                tarjetas[n].Background = Piezas.Pincel(Piezas.Azul);
                tarjetaHora[n].Text = "Copiado";
                // A one-second, one-shot timer stops itself and redraws the cards, which brings
                // back their normal look.
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                t.Tick += (s, e) => { t.Stop(); PintarCopiado(); };
                t.Start();
            }
            catch (Exception) { ignorarCopia = false; }
        }

        // ---------------------------------------------------------- cámara -- //

        void MostrarCuadro(byte[] px, int w, int h)
        {
            // The finally block calls camara.Listo on every path, including a frame dropped
            // because the camera was turned off.
            try
            {
                if (!camara.Encendida) return;
                // The bitmap is recreated only when the frame size changes. Bgr32 uses 4 bytes per
                // pixel, so the stride is w × 4; for example, 640 wide gives 2560.
                if (camaraImagen == null || camaraImagen.PixelWidth != w || camaraImagen.PixelHeight != h)
                {
                    camaraImagen = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                    // The scale of −1 about the center mirrors the image horizontally, and
                    // UniformToFill fills the rounded frame by cropping.
                    camaraVista.Fill = new ImageBrush(camaraImagen)
                    {
                        Stretch = Stretch.UniformToFill,
                        RelativeTransform = new ScaleTransform(-1, 1, 0.5, 0.5)
                    };
                    camaraMensaje.Visibility = Visibility.Hidden;
                }
                camaraImagen.WritePixels(new Int32Rect(0, 0, w, h), px, w * 4, 0);
            }
            finally { camara.Listo(); }
        }
    }
}
