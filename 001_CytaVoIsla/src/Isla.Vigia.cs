using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Animation;

// La isla: una burbuja negra siempre encima de todo, que agranda a la música que suena
// y se achica cuando no. No roba el teclado ni molesta, y se puede hacer clic igual.
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Point = System.Windows.Point;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using Canvas = System.Windows.Controls.Canvas;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Key = System.Windows.Input.Key;
using SystemParameters = System.Windows.SystemParameters;

namespace CytaVo.Isla
{
    partial class Isla : Window
    {
        public Isla(bool fotos)
        {
            modoFotos = fotos;
            Title = "CytaVo Isla"; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false; Topmost = true;
            AllowDrop = true;
            // With fotos the window sits far off screen and gets no content.
            Width = VAncho; Height = VAlto; Left = fotos ? -6000 : (SystemParameters.PrimaryScreenWidth - VAncho) / 2; Top = 0;

            Piezas.Inter = CargarInter();
            raiz.Width = VAncho; raiz.Height = VAlto;
            TextOptions.SetTextRenderingMode(raiz, TextRenderingMode.Grayscale);

            todos.AddRange(new[] { ancho, alto, radio, artX, artY, artT, artR, barX, barY, barT, fArte, fBarras, burSep, fBurbuja });
            burbuja.Effect = new DropShadowEffect { Color = Colors.Black, Direction = 270, ShadowDepth = 3, BlurRadius = 10, Opacity = 0.28 };
            forma.Effect = sombra;

            // Children later in the list draw on top of earlier ones.
            raiz.Children.Add(burbuja); raiz.Children.Add(capaBurbuja); raiz.Children.Add(forma); raiz.Children.Add(capa);
            ArmarPaneles();
            foreach (var c in capas) todos.Add(c.F);
            if (!fotos) Content = raiz;

            Refrescar();
            Dibujar();

            musica.Cambio += e => Dispatcher.BeginInvoke(new Action(() => AlLlegarMusica(e)));
            volumen.Cambio += (n, m, yo) => Dispatcher.BeginInvoke(new Action(() => AlCambiarVolumen(yo)));
            brillo.Cambio += n => Dispatcher.BeginInvoke(new Action(() => AlCambiarBrillo()));
            avisos.Nuevo += a => Alertar(new Alerta { Tipo = "aviso", Aviso = a });
            correo.Nuevo += a => Alertar(new Alerta { Tipo = "aviso", Aviso = a });
            calendario.Cambio += () => Dispatcher.BeginInvoke(new Action(() => Refrescar()));
            IniciarActualizaciones();

            // The window handle exists only from SourceInitialized on, and Preparar needs it for
            // hooks, hotkey and strip.
            SourceInitialized += (s, e) => Preparar();
            // Al perder el foco se cierra el buscador.
            Deactivated += (s, e) => { if (buscando) CerrarBuscador(); };
            DragEnter += AlEntrarArchivo;
            DragOver += (s, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            DragLeave += (s, e) => { arrastrandoArchivo = false; MarcarZona(false); };
            Drop += AlSoltarArchivo;
        }

        public string EstadoAvisos { get { return avisos.Estado; } }

        public string EstadoCorreo { get { return correo.Estado; } }

        public void ConectarCorreo()
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(ConectarCorreo)); return; }
            var v = new VentanaCorreo();
            v.ShowDialog();
            if (v.Listo) correo.Iniciar();
        }

        public void DesconectarCorreo()
        {
            correo.Detener();
            Correo.Olvidar();
            correo.Estado = "sin conectar";
        }

        void Preparar()
        {
            miVentana = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Puente.Isla = miVentana;   // para poder hablar con los navegadores a los que quedó conectada
            NoRobarFoco(true);
            var origen = System.Windows.Interop.HwndSource.FromHwnd(miVentana);
            if (origen != null) origen.AddHook(Gancho);
            // Hotkey id 7 must match the check in Gancho; MOD_NOREPEAT keeps a held key from
            // toggling the search box over and over.
            if (!RegisterHotKey(miVentana, 7, MOD_ALT | MOD_NOREPEAT, VK_SPACE))
            {
                // Si Alt+Espacio está tomado, se usa Ctrl+Alt+Espacio;
                // si tampoco entra, el atajo queda vacío.
                Atajo = RegisterHotKey(miVentana, 7, MOD_ALT | MOD_CONTROL | MOD_NOREPEAT, VK_SPACE)
                    ? "Ctrl + Alt + Espacio" : "";
            }
            if (ReservaArriba) PonerFranja();
            // Removing the appbar on close gives the reserved strip back to the desktop.
            Closed += (s, e) => QuitarFranja();
            raiz.PreviewMouseLeftButtonDown += (s, e) =>
            {
                var punto = e.GetPosition(raiz);
                var tocado = e.OriginalSource as FrameworkElement;
                Diagnostico.Anotar("clic en la isla " + (int)punto.X + "," + (int)punto.Y
                    + " sobre " + (tocado != null ? tocado.GetType().Name : "?")
                    + (abierta ? " (abierta, sección " + pestana + ")" : " (cerrada)"));
            };

            IniciarExtras();
            raiz.MouseLeftButtonUp += (s, e) =>
            {
                if (abierta || buscando || alerta == null || alerta.Accion == null) return;
                if (alerta.Hasta < DateTime.UtcNow) return;
                TocarAlerta();
                e.Handled = true;
            };

            // Saludo a los navegadores abiertos, para que el que se abrió
            // antes que la isla también esté al día.
            SaludarNavegadores();

            musica.Iniciar();
            volumen.Revisar();
            brillo.Iniciar();
            bateria = Bateria.Leer();
            avisos.Iniciar();
            correo.Iniciar();
            calendario.Revisar(true);
            Refrescar();

            // A 40 ms tick gives 25 ticks per second, which is why VigilarAdentro runs CadaSegundo
            // on every 25th tick and volumen.Revisar on every 100th, about every four seconds.
            var vigia = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(40) };
            vigia.Tick += (s, e) => Vigilar();
            vigia.Start();
        }

        // Que la isla no active su ventana es lo que deja escribir y mover el ratón
        // en la ventana de debajo al mismo tiempo: una ventana que no activa no le
        // quita el foco a nadie.
        void NoRobarFoco(bool si)
        {
            // The tool-window bit is always set, keeping the window out of Alt+Tab; only
            // WS_EX_NOACTIVATE follows the argument.
            int ex = GetWindowLong(miVentana, GWL_EXSTYLE) | 0x80;   // WS_EX_TOOLWINDOW
            ex = si ? (ex | WS_EX_NOACTIVATE) : (ex & ~WS_EX_NOACTIVATE);
            SetWindowLong(miVentana, GWL_EXSTYLE, ex);
        }

        // Mensajes de Windows que nos llegan: el atajo, el portapapeles, la franja
        // y los navegadores.
        IntPtr Gancho(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool hecho)
        {
            if (msg == WM_HOTKEY && w.ToInt32() == 7) { if (buscando) CerrarBuscador(); else AbrirBuscador(); hecho = true; }
            else if (msg == WM_CLIPBOARDUPDATE) Dispatcher.BeginInvoke(new Action(AlCopiar));
            else if (franjaPuesta && msg == mensajeFranja && w.ToInt32() == ABN_POSCHANGED) ColocarFranja();
            else if (msg == WM_COPYDATA)
            {
                // WM_COPYDATA data is valid only while the sender waits on this message, so it is
                // read here, before handing off to the dispatcher; returning 1 tells the sender it
                // was taken.
                var mens = Puente.Leer(w, l);
                if (mens != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => DelNavegador(w, mens)));
                    hecho = true;
                    return new IntPtr(1);
                }
            }
            return IntPtr.Zero;
        }

        // La franja: una banda al borde de arriba que Windows reserva para la isla, así
        // las ventanas maximizadas no quedan debajo de ella.
        public bool ReservaArriba
        {
            // Any value but "no", including a missing one, means the strip is on.
            get { return Ajustes.Leer("franja") != "no"; }
            set
            {
                Ajustes.Poner("franja", value ? "" : "no");
                if (value) PonerFranja(); else QuitarFranja();
            }
        }

        void PonerFranja()
        {
            if (franjaPuesta || miVentana == IntPtr.Zero) return;
            // The same name always yields the same message id, used as the appbar callback.
            mensajeFranja = RegisterWindowMessage("DortaLia-franja");
            var ab = DatosFranja();
            ab.uCallbackMessage = mensajeFranja;
            SHAppBarMessage(ABM_NEW, ref ab);
            franjaPuesta = true;
            ColocarFranja();
        }

        void ColocarFranja()
        {
            if (!franjaPuesta) return;
            var src = PresentationSource.FromVisual(this);
            double escala = src != null && src.CompositionTarget != null ? src.CompositionTarget.TransformToDevice.M22 : 1;
            var mi = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(MonitorFromWindow(miVentana, 1 /*MONITOR_DEFAULTTOPRIMARY*/), ref mi)) return;
            // The strip height in physical pixels; if Fila were 36 at a scale of 1.5, altoFisico
            // would be 54.
            int altoFisico = (int)Math.Ceiling(Fila * escala);   // el alto en píxeles físicos: Fila está en puntos del escritorio
            var ab = DatosFranja();
            ab.rc = new RECT { Left = mi.rcMonitor.Left, Top = mi.rcMonitor.Top, Right = mi.rcMonitor.Right, Bottom = mi.rcMonitor.Top + altoFisico };
            SHAppBarMessage(ABM_QUERYPOS, ref ab);
            // ABM_QUERYPOS may move the top edge, so the bottom is set again from the new top to
            // keep the height at altoFisico.
            ab.rc.Bottom = ab.rc.Top + altoFisico;   // el sistema pudo mover el borde de arriba
            SHAppBarMessage(ABM_SETPOS, ref ab);
        }

        public void QuitarFranja()
        {
            if (!franjaPuesta) return;
            var ab = DatosFranja();
            SHAppBarMessage(ABM_REMOVE, ref ab);
            franjaPuesta = false;
        }

        APPBARDATA DatosFranja()
        {
            return new APPBARDATA
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(APPBARDATA)),
                hWnd = miVentana, uEdge = ABE_TOP
            };
        }

        void Vigilar()
        {
            var ahora = DateTime.UtcNow;
            var tv = conDiag ? System.Diagnostics.Stopwatch.StartNew() : null;
            // The finally block records the tick time even when VigilarAdentro throws.
            try { VigilarAdentro(ahora); }
            finally { if (tv != null) Marca("vigia(total)", tv); }
        }

        void VigilarAdentro(DateTime ahora)
        {
            vueltas++;
            if ((vueltas % 25) == 0) CadaSegundo();
            if ((vueltas % 100) == 0) volumen.Revisar();
            if (temporizador.Termino()) TiempoCumplido();
            if (temporizador.Activo || abierta) RefrescarReloj();
            // The timer check above still runs while hidden, so a finished timer alerts even
            // during full screen.
            if (oculta) return;

            // Mientras se escribe en el buscador, no se vigila el ratón ni se cierra.
            if (!buscando)
            {
                GetCursorPos(out POINT p);
                var fuente = PresentationSource.FromVisual(this);
                // Without a presentation source the rest of the tick, Metas included, is skipped.
                if (fuente == null || fuente.CompositionTarget == null) return;
                var local = fuente.CompositionTarget.TransformFromDevice.Transform(new Point(p.X, p.Y));
                double mx = local.X - Left, my = local.Y - Top;
                double anc = ancho.Valor, alt = alto.Valor;
                double holg = abierta ? 10 : 2;
                double lim = abierta ? alt + holg + 2 : alt - 1;
                // The hover area runs past the bubble's width by Oreja plus a slack of 2 when
                // closed or 10 when open, and reaches below it only when open, so the open bubble
                // is harder to leave than the closed one is to enter.
                bool encimaAhora = my >= -4 && my <= lim && mx >= Cx - anc / 2 - Oreja - holg && mx <= Cx + anc / 2 + Oreja + holg;
                bool apretado = (GetAsyncKeyState(1) & 0x8000) != 0;
                bool enUso = System.Windows.Input.Mouse.Captured != null || arrastrandoArchivo;
                bool conAviso = alerta != null && (alerta.Tipo == "tiempo" || (alerta.Accion != null && alerta.Hasta > ahora));

                if (encimaAhora)
                {
                    if (!encima) { encima = true; encimaDesde = ahora; }
                    // Opening needs 140 ms of steady hover, no left button held, and no timer
                    // alert or live alert with an action on screen.
                    if (!abierta && !apretado && !conAviso && (ahora - encimaDesde).TotalMilliseconds > 140)
                    {
                        abierta = true;
                        // Al abrirse, el aviso pasajero se descarta.
                        if (alerta != null && alerta.Pasajera) alerta = null;
                        Refrescar();
                    }
                }
                else
                {
                    if (encima) { encima = false; fueraDesde = ahora; }
                    // It closes 300 ms after the cursor leaves; mouse capture or a file drag keeps
                    // the bubble open however long the cursor is outside.
                    if (abierta && !enUso && (ahora - fueraDesde).TotalMilliseconds > 300) abierta = false;
                }
            }

            Metas();
        }

        // Lo que cada vuelta va pesando, en milisegundos acumulados.
        void Marca(string n, System.Diagnostics.Stopwatch sw)
        {
            if (!conDiag) return;
            // A missing key reads as 0; the restart makes each later mark time only the step since
            // the previous one.
            tiemposDiag.TryGetValue(n, out double v); tiemposDiag[n] = v + sw.Elapsed.TotalMilliseconds;
            sw.Restart();
        }

        // Una línea por segundo: qué está animando y lo que lleva ganado la vigía.
        void AnotarDiag()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(DateTime.Now.ToString("HH:mm:ss")).Append(" cuadros=").Append(cuadrosDiag)
              .Append(" animando=").Append(animando).Append(" soloBarras=").Append(soloBarras)
              .Append(" abierta=").Append(abierta).Append(" encima=").Append(encima).Append(" luz=").Append(luzActiva)
              .Append(" alerta=").Append(alerta == null ? "-" : alerta.Tipo)
              .Append(" barras=").Append(fBarras.Valor.ToString("0.00")).Append(" sonando=").Append(estado.Sonando)
              .Append(" palos=").Append(PalosQuietos());
            for (int i = 0; i < todos.Count; i++)
                if (!todos[i].Quieto) sb.Append(" r").Append(i).Append('=').Append(todos[i].Valor.ToString("0.###")).Append('>').Append(todos[i].Meta.ToString("0.###"));
            cuadrosDiag = 0;
            // Every tenth second the totals are appended; they are never reset, so they add up
            // from start.
            if (DateTime.Now.Second % 10 == 0)
            {
                sb.Append(Environment.NewLine).Append("   ms acumulados:");
                foreach (var x in tiemposDiag) sb.Append(' ').Append(x.Key).Append('=').Append(x.Value.ToString("0"));
            }
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cytavo-isla-diag.log"), sb.ToString() + Environment.NewLine); } catch { }
        }

        void CadaSegundo()
        {
            if (conDiag) AnotarDiag();
            var tv = System.Diagnostics.Stopwatch.StartNew();
            PantallaCompleta();
            Marca("pantallaCompleta", tv);
            // Roughly every five seconds, since CadaSegundo follows the tick count rather than the
            // wall clock.
            if ((DateTime.Now.Second % 5) == 0) LimpiarNavegadores();   // una ventana que se cierre sin avisar no queda para siempre
            Marca("limpiarNavegadores", tv);
            // (IntPtr)(-1) is HWND_TOPMOST; topmost is asserted again every second without moving,
            // sizing or activating, and never while hidden.
            if (!oculta && miVentana != IntPtr.Zero) SetWindowPos(miVentana, (IntPtr)(-1), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            Marca("ponerArriba", tv);

            // La batería: al conectar el cargador o al bajar a 20 y a 10 por ciento.
            var antes = bateria;
            bateria = Bateria.Leer();
            Marca("bateria", tv);
            if (bateria.Hay)
            {
                // A first reading (antes.Hay false) never alerts; only a change from unplugged to
                // plugged does.
                if (bateria.Enchufada && !antes.Enchufada && antes.Hay) Alertar(new Alerta { Tipo = "carga" });
                else if (!bateria.Enchufada && antes.Hay)
                {
                    // Alerts only on crossing a threshold: 21 to 20 alerts, 20 to 19 does not, and
                    // 25 to 9 alerts once.
                    if ((antes.Porcentaje > 20 && bateria.Porcentaje <= 20) || (antes.Porcentaje > 10 && bateria.Porcentaje <= 10))
                        Alertar(new Alerta { Tipo = "carga" });
                }
            }

            if ((DateTime.Now.Second % 2) == 0) avisos.Revisar();
            Marca("avisos", tv);
            CadaSegundoExtras(tv);
            Marca("extras", tv);
            calendario.Revisar(false);
            Marca("calendario", tv);

            // Cinco minutos antes de cada evento con hora, un aviso que abre su enlace si lo tiene.
            foreach (Evento ev in calendario.Eventos)
            {
                if (ev.TodoElDia) continue;
                double faltan = (ev.Inicio - DateTime.Now).TotalMinutes;
                // Title plus start ticks is the key; Add returns false for a key already present,
                // so each event is announced once.
                string clave = ev.Titulo + "|" + ev.Inicio.Ticks;
                if (faltan > 0 && faltan <= 5 && eventosAvisados.Add(clave))
                {
                    string enlace = ev.Enlace;
                    Alertar(new Alerta { Tipo = "evento", Evento = ev, Accion = enlace.Length > 0 ? new Action(() => Puente.Abrir(miVentana, enlace)) : null });
                }
            }
            // Pruning starts only past 50 keys and drops events that began over an hour ago; the
            // ticks come after the last '|', so a title holding '|' still parses.
            if (eventosAvisados.Count > 50)
                eventosAvisados.RemoveWhere(k =>
                {
                    long n;
                    return long.TryParse(k.Substring(k.LastIndexOf('|') + 1), out n) && new DateTime(n) < DateTime.Now.AddHours(-1);
                });

            if (abierta) Refrescar();
        }

        // Si la ventana que se tiene delante ocupa la pantalla entera (un juego, una peli),
        // la isla se esconde hasta que deje de hacerlo.
        void PantallaCompleta()
        {
            bool tapada = false;
            try
            {
                var ventana = GetForegroundWindow();
                if (ventana != IntPtr.Zero && ventana != miVentana)
                {
                    var clase = new System.Text.StringBuilder(64); GetClassName(ventana, clase, 64);
                    var c = clase.ToString();
                    // Desktop and taskbar windows are skipped, so clicking the desktop never
                    // counts as a full-screen window.
                    if (c != "Progman" && c != "WorkerW" && c != "Shell_TrayWnd")
                    {
                        GetWindowRect(ventana, out RECT r);
                        var m = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MONITORINFO)) };
                        // Flag 2 picks the nearest monitor and dwFlags bit 1 marks the primary
                        // one, so only a window filling the primary monitor hides the island.
                        if (GetMonitorInfo(MonitorFromWindow(ventana, 2), ref m) && (m.dwFlags & 1) != 0)
                            tapada = r.Left <= m.rcMonitor.Left && r.Top <= m.rcMonitor.Top
                                && r.Right >= m.rcMonitor.Right && r.Bottom >= m.rcMonitor.Bottom
                                && m.rcWork.Bottom < m.rcMonitor.Bottom;   // en pantalla completa tapa también la barra de tareas
                    }
                }
            }
            catch (Exception) { }
            // Nothing changes unless the hidden state flips; hiding also closes the bubble and
            // clears the hover state.
            if (tapada == oculta) return;
            oculta = tapada;
            raiz.Visibility = tapada ? Visibility.Hidden : Visibility.Visible;
            if (tapada) { abierta = false; encima = false; }
        }

        void AlLlegarMusica(EstadoMusica e)
        {
            var antes = estado;
            // A new title or artist counts as another song; a cover change alone raises no alert.
            var otra = e.Hay && (!antes.Hay || e.Titulo != antes.Titulo || e.Artista != antes.Artista);
            // The cover is compared against the old state before estado is overwritten.
            if (e.Caratula != antes.Caratula) PonerCaratula(e.Caratula);
            estado = e;
            if (e.Sonando) ultimaVezSonando = DateTime.UtcNow;
            if (otra && e.Sonando) Alertar(new Alerta { Tipo = "cancion" });
            Refrescar(); Metas(); Animar();
        }

        // Cuando cambia el volumen o el brillo, la isla muestra un aviso; el del
        // volumen, solo si no lo cambió la isla misma.
        void AlCambiarVolumen(bool yo)
        {
            RefrescarControles();
            if (!yo) Alertar(new Alerta { Tipo = "volumen" });
        }
        void AlCambiarBrillo()
        {
            RefrescarControles();
            Alertar(new Alerta { Tipo = "brillo" });
        }

        // Muestra un aviso en la isla. Si hay uno en pantalla, el nuevo espera su vez en
        // la cola, salvo que el de pantalla sea pasajero y el nuevo no tenga menos
        // prioridad; los pasajeros no esperan.
        public void Alertar(Alerta a)
        {
            // Alertar can be called from any thread; the avisos and correo handlers rely on this
            // and call it without the dispatcher.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => Alertar(a))); return; }
            var ahora = DateTime.UtcNow;
            // Con No molestar solo pasan el temporizador, el volumen y el brillo.
            if (Interruptores.NoMolestar && a.Tipo != "tiempo" && a.Tipo != "volumen" && a.Tipo != "brillo") return;
            // Passing alerts are dropped while open or searching, not queued.
            if ((abierta || buscando) && a.Pasajera) return;
            if (alerta != null && alerta.Hasta > ahora)
            {
                // A non-passing alert still on screen always wins: a non-passing newcomer waits in
                // the queue and a passing one is dropped. A passing alert on screen gives way to
                // any newcomer of equal or higher priority.
                if (!alerta.Pasajera || a.Prioridad < alerta.Prioridad)
                {
                    if (!a.Pasajera) cola.Add(a);
                    return;
                }
            }
            Mostrar(a);
        }

        void Mostrar(Alerta a)
        {
            // El aviso nuevo tapa al que hubiera: si era el del temporizador, su alarma se calla.
            if (alarma != null) { try { alarma.Stop(); } catch (Exception) { } alarma = null; }
            alerta = a;
            // The end time is set when shown, not when created, so time spent in the queue does
            // not shorten an alert.
            a.Hasta = DateTime.UtcNow + a.Duracion;
            PintarAlerta(a);
            if ((a.Tipo == "aviso" || a.Tipo == "evento") && Interruptores.Activo("luz")) EncenderLuz();
            // Al cumplirse el temporizador suena la alarma de Windows hasta que se cierre el aviso.
            if (a.Tipo == "tiempo" && !modoFotos)
            {
                try
                {
                    var sonido = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Alarm01.wav");
                    if (System.IO.File.Exists(sonido))
                    {
                        alarma = new System.Media.SoundPlayer(sonido);
                        alarma.PlayLooping();
                    }
                }
                catch (Exception) { }
            }
            Metas(); Animar();
        }

        public void CerrarAlerta()
        {
            // The alarm is stopped only when the alert being closed is the timer one.
            if (alerta != null && alerta.Tipo == "tiempo" && alarma != null)
            {
                try { alarma.Stop(); } catch (Exception) { }
                alarma = null;
            }
            alerta = null;
            Metas();
        }

        // Tocar la alerta: se cierra y hace su acción, si trae.
        void TocarAlerta()
        {
            var acc = alerta != null ? alerta.Accion : null;
            // The alert is closed before its action runs, so an alert raised by the action is
            // shown rather than queued behind this one.
            CerrarAlerta();
            if (acc != null) acc();
        }

        void TiempoCumplido()
        {
            Refrescar();
            Alertar(new Alerta { Tipo = "tiempo" });
        }

        // Hay música si suena, o si se pausó hace menos de medio minuto.
        bool HayMusica()
        {
            if (!estado.Hay) return false;
            return estado.Sonando || (DateTime.UtcNow - ultimaVezSonando).TotalSeconds < 30;
        }

        // Medida de la burbuja para cada clase de aviso: ancho, alto y radio.
        static void MedidaAlerta(string tipo, out double w, out double h, out double r)
        {
            switch (tipo)
            {
                case "cancion": w = 384; h = 70; r = 26; return;
                case "volumen":
                case "brillo": w = 360; h = 38; r = 16; return;
                case "carga": w = 340; h = 38; r = 16; return;
                case "chip": w = 380; h = 38; r = 16; return;
                case "aviso": w = 440; h = 80; r = 28; return;
                case "evento": w = 420; h = 72; r = 26; return;
                default: w = 380; h = 72; r = 26; return;
            }
        }
    }
}
