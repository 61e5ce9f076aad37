/*
 * Builds and runs a borderless WPF window that installs or uninstalls the island. Across the top,
 * an animated island cycles through four demo scenes. Below it, three screens (start, progress,
 * final) are swapped with opacity fades. The constructor builds every element once, and a
 * per-frame Rendering handler then moves the springs and the audio bars and rebuilds the island
 * outline, which both fills and clips the island's contents. Empezar runs Trabajo.Instalar or
 * Trabajo.Desinstalar on a background STA thread and sends progress back through
 * Dispatcher.BeginInvoke; Terminar then fills in the final screen. The trabajando flag is set in
 * Empezar and cleared in Terminar; while it is set, a second start and any way of closing the
 * window are blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;


namespace CytaVo.IslaInstalador {
    class Ventana : Window {
        /// <summary>
        /// Cx is the horizontal centre and Oreja the ear radius of the island.
        /// </summary>
        const double An = 760, Al = 520, Cx = An / 2, Oreja = 10;
        /// <summary>
        /// The palette is reused across buttons, switches, the progress bar and the final mark;
        /// Rojo replaces Azul for the uninstall button and marks a failed result.
        /// </summary>
        static readonly Color Azul = Color.FromRgb(10, 132, 255);
        static readonly Color Verde = Color.FromRgb(48, 209, 88);
        static readonly Color Gris = Color.FromRgb(152, 152, 157);
        static readonly Color Gris2 = Color.FromRgb(44, 44, 46);
        static readonly Color Rojo = Color.FromRgb(255, 69, 58);

        /// <summary>
        /// True means uninstall mode. It picks the title, the texts, the button colour and which
        /// Trabajo call Empezar makes.
        /// </summary>
        private readonly bool quitar;

        private readonly FontFamily inter;

        private readonly Canvas lienzo = new Canvas { Width = An, Height = Al };
        private readonly Grid marco = new Grid();

        private readonly Path isla = new Path { Fill = Brushes.Black };
        /// <summary>
        /// Holds the four scene canvases and is clipped every frame to the island outline. At 160
        /// px tall it fits the tallest scene target of 120 px.
        /// </summary>
        private readonly Canvas contenidoIsla = new Canvas { Width = An, Height = 160 };
        // La anchura, la altura y el redondel de la isla son resortes (el 0.66 rebota un pelín).
        private readonly Resorte iAncho = new Resorte(250, 0.46, 0.66), iAlto = new Resorte(32, 0.46, 0.66), iRadio = new Resorte(12, 0.46, 0.76);
        /// <summary>
        /// All four scenes share one canvas and overlap; only their opacities, driven by fEscena,
        /// decide which one is seen.
        /// </summary>
        private readonly Canvas[] escenas = new Canvas[4];
        /// <summary>
        /// One spring per scene. Cuadro sets the current scene's target to 1 and the rest to 0.
        /// Scene 0 starts at 1, so the clock scene is visible on the first frame.
        /// </summary>
        private readonly Resorte[] fEscena = {
            new Resorte(1, 0.36, 0.92), new Resorte(0, 0.36, 0.92), new Resorte(0, 0.36, 0.92), new Resorte(0, 0.36, 0.92),
        };
        /// <summary>
        /// reloj is the sum of clamped frame steps in seconds. The first scene change comes at 2.4
        /// s. proximoSalto starts at 0, so the audio bars get targets on the very first step.
        /// </summary>
        private double reloj, proximoCambio = 2.4, proximoSalto;
        private int escena;

        /// <summary>
        /// Each bar keeps its target height fraction in its Tag, which Cuadro refreshes every 0.12
        /// s.
        /// </summary>
        private readonly Rectangle[] palos = new Rectangle[5];
        private readonly Random azar = new Random();

        // Las pantallas del instalador: se muestra una y se cambia con un fundido.
        private readonly Canvas inicio = new Canvas(), progreso = new Canvas(), final = new Canvas();
        private TextBlock pasoTexto, finalTitulo, finalTexto;
        private Border barra;
        /// <summary>
        /// The switch defaults start true, matching the two switches built switched on in
        /// ArmarInicio.
        /// </summary>
        private bool conWindows = true, conAcceso = true, trabajando;
        private bool actualizacionSola;

        /// <summary>
        /// A negative value means no frame has been seen yet, so the first Rendering call only
        /// records the time.
        /// </summary>
        private double ultimo = -1;

        public Ventana(bool quitar, bool solo) {
            this.quitar = quitar;
            // Actualización sola: se mantienen las opciones que ya tenía y se empieza al mostrarse.
            if (solo && Trabajo.Instalada && !Trabajo.HayMasNueva) {
                conWindows = Trabajo.IniciaConWindows;
                conAcceso = Trabajo.TieneAcceso;
                ContentRendered += (s, e) => Empezar();
                actualizacionSola = true;
            }
            Title = quitar ? "Desinstalar CytaVo" : "Instalar CytaVo";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The 20 px chasis margin on each side leaves room for the drop shadow around the 760
            // × 520 canvas.
            Width = An + 40;
            Height = Al + 40;

            // Inter va dentro del ejecutable; si no se puede cargar, queda Segoe UI.
            inter = CargarInter();
            FontFamily = inter;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            // If the icon resource cannot be read, the exception is swallowed and the window keeps
            // its default icon.
            try { Icon = BitmapFrame.Create(Recurso("icono.ico")); } catch (Exception) { }

            var chasis = new Border {
                Margin = new Thickness(20),
                CornerRadius = new CornerRadius(18),
                Background = new LinearGradientBrush(Color.FromRgb(35, 35, 38), Color.FromArgb(255, 20, 20, 22), 90),
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(0.8),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 36, ShadowDepth = 12, Direction = 270, Opacity = 0.6 },
            };
            chasis.Child = marco; marco.Children.Add(lienzo); Content = chasis;
            // Buttons and switches mark their mouse-down as Handled, so pressing them does not
            // start a window drag. DragMove can throw if the button is no longer down, which is
            // caught.
            chasis.MouseLeftButtonDown += (s, e) => { if (!e.Handled) try { DragMove(); } catch (Exception) { } };

            // Un resplandor azul en medio, detrás de todo.
            var resplandor = new Ellipse {
                Width = 520, Height = 260,
                Fill = new RadialGradientBrush(Color.FromArgb(48, 10, 132, 255), Color.FromArgb(0, 10, 132, 255)),
                IsHitTestVisible = false,
            };
            // Half of its 520 px width to the left of Cx, so the glow is centred on Cx.
            Poner(lienzo, resplandor, Cx - 260, 110);

            // Canvas draws children in the order added: the glow, then the island, then the three
            // screens, and the window buttons last so they sit on top.
            ArmarIsla(); ArmarInicio(); ArmarProgreso(); ArmarFinal();
            Poner(lienzo, BotonesVentana(), An - 92, 0);
            // Only the start screen is visible at first; Mostrar brings in the others later.
            progreso.Visibility = final.Visibility = Visibility.Collapsed;

            // Rendering is a static event, so it is removed on Closed to stop it calling Cuadro on
            // a closed window.
            CompositionTarget.Rendering += Cuadro;
            Closed += (s, e) => CompositionTarget.Rendering -= Cuadro;
            // Escape, the close button and Alt + F4 are all ignored while work is running.
            KeyDown += (s, e) => { if (e.Key == Key.Escape && !trabajando) Close(); };
            // Cancelling Closing blocks Alt + F4 and Close() while work runs.
            Closing += (s, e) => { if (trabajando) e.Cancel = true; };
        }

        /// <summary>
        /// Los dibujos de la isla: el fondo y las cuatro escenas que caben en ella.
        /// </summary>
        private void ArmarIsla() {
            lienzo.Children.Add(isla);
            lienzo.Children.Add(contenidoIsla);
            // Scenes are non-hit-testable, so clicks on the island pass through to the chasis and
            // can drag the window.
            for (int k = 0; k < escenas.Length; k++) {
                escenas[k] = new Canvas { Width = An, Height = 160, IsHitTestVisible = false };
                contenidoIsla.Children.Add(escenas[k]);
            }

            // Reposo: la hora, el logo y el tiempo.
            var reposo = escenas[0];
            // The time is formatted once here; Cuadro never updates this text.
            Poner(reposo, Texto(DateTime.Now.ToString("H:mm"), 13, FontWeights.SemiBold, Colors.White, 60,
                TextAlignment.Left), Cx - 109, 8);
            // El logo se decodifica a 60 px para que quede nítido a 12.
            var logo = new Image { Source = Imagen("logo-inerte.png", 60), Height = 12,
                Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            Poner(reposo, logo, 341, 10);
            Poner(reposo, Icono("M7,18.5 H17.5 A4,4 0 0 0 17.5,10.5 A5.5,5.5 0 0 0 7,10 A4.3,4.3 0 0 0 7,18.5 Z", 15, Brushes.White), 449, 8.5);
            Poner(reposo, Texto("18°", 13, FontWeights.SemiBold, Colors.White, 30, TextAlignment.Left), 468, 8);

            // La música sonando: la carátula pequeña y el canal de audio.
            var sonando = escenas[1];
            Poner(sonando, new Border {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                Background = new LinearGradientBrush(Color.FromRgb(255, 122, 47), Color.FromRgb(216, 27, 96), 45),
            }, Cx - 138, 5);
            // El canal de audio: cinco palitos que suben y bajan.
            var canal = new Canvas { Width = 23, Height = 18 };
            // Bars are 3 px wide and placed every 5 px (x = 0, 5, 10, 15, 20), so the last one
            // ends at x = 23, the canal's width.
            for (int k = 0; k < 5; k++) {
                palos[k] = new Rectangle {
                    Width = 3, Height = 6, RadiusX = 1.5, RadiusY = 1.5,
                    Fill = new SolidColorBrush(Color.FromRgb(255, 107, 90)),
                };
                Canvas.SetLeft(palos[k], k * 5);
                canal.Children.Add(palos[k]);
            }
            Poner(sonando, canal, Cx + 115, 7);

            // El correo.
            var correo = escenas[2];
            Poner(correo, new Border {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromRgb(30, 161, 255), Color.FromRgb(10, 111, 232), 90),
                Child = Icono("M4,6.5 H20 V17.5 H4 Z M4,7 L12,13 L20,7", 22, Brushes.White),
            }, Cx - 174, 13);
            Poner(correo, Texto("Correo nuevo", 11.5, FontWeights.Medium, Gris, 280, TextAlignment.Left), Cx - 122, 13);
            Poner(correo, Texto("Tu isla ya está lista", 14, FontWeights.SemiBold, Colors.White, 280, TextAlignment.Left), Cx - 122, 30);

            // La música: carátula, título, la barrita de progreso y los botones.
            var musica = escenas[3];
            {
                // bx is 150, which is exactly the island's left edge in this scene: Cx − 460 / 2 =
                // 380 − 230 = 150.
                const double bx = Cx - 230;
                Poner(musica, new Border {
                    Width = 70, Height = 70, CornerRadius = new CornerRadius(14),
                    Background = new LinearGradientBrush(Color.FromRgb(255, 122, 47), Color.FromRgb(216, 27, 96), 45),
                }, bx + 22, 22);
                Poner(musica, Texto("Tu música, siempre a mano", 15, FontWeights.SemiBold, Colors.White, 300, TextAlignment.Left), bx + 108, 26);
                Poner(musica, Texto("CytaVo", 12.5, FontWeights.Normal, Gris, 300, TextAlignment.Left), bx + 108, 48);
                // La barrita de progreso.
                Poner(musica, new Rectangle {
                    Width = 300, Height = 4, RadiusX = 2, RadiusY = 2,
                    Fill = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
                }, bx + 108, 76);
                Poner(musica, new Rectangle {
                    Width = 120, Height = 4, RadiusX = 2, RadiusY = 2, Fill = Brushes.White,
                }, bx + 108, 76);
                // Passing true fills these icon paths as well as stroking them, giving solid play
                // controls.
                Poner(musica, Icono("M23,5 L12,12 L23,19 Z M12,5 L1,12 L12,19 Z", 16, Brushes.White, true), bx + 210, 88);
                Poner(musica, Icono("M5,3 H10 V21 H5 Z M14,3 H19 V21 H14 Z", 17, Brushes.White, true), bx + 250, 87.5);
                Poner(musica, Icono("M1,5 L12,12 L1,19 Z M12,5 L23,12 L12,19 Z", 16, Brushes.White, true), bx + 290, 88);
            }
        }

        /// <summary>
        /// Cada cuadro: mueve los resortes de la isla y el canal de audio.
        /// </summary>
        private void Cuadro(object s, EventArgs e) {
            // RenderingTime is used instead of wall time so every step follows the frame clock.
            double ahora = ((RenderingEventArgs)e).RenderingTime.TotalSeconds;
            if (ultimo < 0) { ultimo = ahora; return; }
            // The step is capped at 1/30 s, so after a stall (for example a minimized window) the
            // springs advance as if one short frame had passed instead of jumping. A zero step,
            // from a repeated timestamp, is skipped.
            double paso = Math.Min(ahora - ultimo, 1.0 / 30);
            if (paso <= 0) return;
            ultimo = ahora;
            reloj += paso;

            // La isla: cambia de escena cada poco; la forma y el fundido van con sus resortes.
            if (reloj >= proximoCambio) {
                // Scenes run 0 → 1 → 2 → 3 → 0. Scene 3 is held 3.0 s and the others 2.4 s, so a
                // full cycle lasts 10.2 s.
                escena = (escena + 1) % 4;
                proximoCambio = reloj + (escena == 3 ? 3.0 : 2.4);
                // These arrays are indexed by escena and give width, height and radius for scenes
                // 0 to 3. The mail scene is 380 wide.
                var a = new[] { 250.0, 300, 380, 460 }; var al = new[] { 32.0, 32, 66, 120 }; var r = new[] { 12.0, 12, 26, 34 };
                iAncho.Meta = a[escena]; iAlto.Meta = al[escena]; iRadio.Meta = r[escena];
                // Only the new scene's fade spring aims at 1; the old scene fades as its spring
                // goes to 0.
                for (int k = 0; k < 4; k++) fEscena[k].Meta = k == escena ? 1 : 0;
            }
            iAncho.Paso(paso); iAlto.Paso(paso); iRadio.Paso(paso);
            foreach (var r in fEscena) r.Paso(paso);

            // El canal de audio: salta a su aire cada poco y se acerca con suavidad hacia donde va.
            if (reloj >= proximoSalto) {
                // Each bar gets a new random fraction in [0.3, 1.0), which is a target height of
                // 5.4 to under 18 px.
                proximoSalto = reloj + 0.12;
                foreach (var p in palos) p.Tag = 0.3 + azar.NextDouble() * 0.7;
            }
            foreach (var p in palos) {
                // A bar without a numeric Tag falls back to a fraction of 0.4.
                double meta = p.Tag is double d ? d : 0.4;
                // Each frame covers a share min(1, paso × 13) of the gap, with a 3 px floor. At 60
                // fps that is about 22 %: a 6 px bar aiming for 18 px grows to about 8.6 px.
                double altura = Math.Max(3, p.Height + (18 * meta - p.Height) * Math.Min(1, paso * 13));
                p.Height = altura;
                // The bar is centred in the 18 px canal, so it grows up and down equally.
                Canvas.SetTop(p, (18 - altura) / 2);
            }

            // La forma de la isla recorta su contenido, y las escenas se funden con un desenfoque.
            double ancho = iAncho.Valor, alto = iAlto.Valor;
            // The corner radius is kept between 4 and both alto − Oreja − 1 and ancho / 2 − 1, so
            // the corners fit even when the springs overshoot. In scene 0 (alto 32, ancho 250) the
            // limit is 21, so a radius of 12 stays 12.
            double re = Math.Max(4, Math.Min(iRadio.Valor, Math.Min(alto - Oreja - 1, ancho / 2 - 1)));
            // The fourth argument is the ear radius and the fifth the bottom corner radius. x0
            // sits one ear left of the body, so the body spans ancho centred on Cx and the ears
            // stick out on both sides.
            var forma = Contorno(Cx - ancho / 2 - Oreja, ancho, alto, Oreja, re);
            isla.Data = forma;
            // The same frozen geometry fills the black island and clips the scenes, so no scene
            // content shows outside the shape.
            contenidoIsla.Clip = forma;
            for (int k = 0; k < 4; k++) {
                // Spring values from 0.35 to 1 map to opacity 0 to 1, so a scene stays hidden
                // until its spring passes 0.35. For example, 0.675 gives 0.5. Overshoot beyond 1
                // is clamped.
                double op = Math.Max(0, Math.Min(1, (fEscena[k].Valor - 0.35) / 0.65));
                escenas[k].Opacity = op;
                // The blur grows to 10 px as the scene fades out. It is taken off at either end
                // so scenes at rest carry no effect.
                escenas[k].Effect = op > 0.01 && op < 0.99 ? new BlurEffect { Radius = (1 - op) * 10 } : null;
            }
        }

        /// <summary>
        /// Traces a closed outline. It starts at (x0, 0) and curves inwards through the left ear to
        /// the body's left side at y = re, runs down to a rounded bottom-left corner of radius r,
        /// across the bottom and up the right side, then out through the right ear to (der + re,
        /// 0); closing the figure returns along y = 0. The total width is w + 2re. k is the usual
        /// factor for drawing a quarter circle with one cubic Bézier.
        /// </summary>
        private static Geometry Contorno(double x0, double w, double h, double re, double r) {
            const double k = 0.5523;
            double izq = x0 + re, der = x0 + re + w;
            var g = new StreamGeometry();
            using (var c = g.Open()) {
                c.BeginFigure(new Point(x0, 0), true, true);
                c.BezierTo(new Point(x0 + re * k, 0), new Point(izq, re - re * k), new Point(izq, re), true, true);
                c.LineTo(new Point(izq, h - r), true, true);
                c.BezierTo(new Point(izq, h - r + r * k), new Point(izq + r - r * k, h), new Point(izq + r, h), true, true);
                c.LineTo(new Point(der - r, h), true, true);
                c.BezierTo(new Point(der - r + r * k, h), new Point(der, h - r + r * k), new Point(der, h - r), true, true);
                c.LineTo(new Point(der, re), true, true);
                c.BezierTo(new Point(der, re - re * k), new Point(der + re - re * k, 0), new Point(der + re, 0), true, true);
            }
            // Freezing makes the geometry read-only, so it can serve as both Data and Clip.
            g.Freeze();
            return g;
        }

        /// <summary>La primera pantalla: el logo, el título, las dos opciones y el botón.</summary>
        private void ArmarInicio() {
            Poner(lienzo, inicio, 0, 0);

            // A decode height of 0 makes Imagen skip DecodePixelHeight, so the bitmap loads at
            // full size.
            var logo = new Image { Source = Imagen("logo-inerte.png", 0), Height = 46, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            var cajaLogo = new Grid { Width = An };
            cajaLogo.Children.Add(logo);
            logo.HorizontalAlignment = HorizontalAlignment.Center;
            // The full-width grid lets the logo centre itself horizontally on the canvas.
            Poner(inicio, cajaLogo, 0, 130 + 42);

            Poner(inicio, Texto(quitar ? "Desinstalar la isla de CytaVo" : "La isla dinámica, ahora en tu Windows",
                27, FontWeights.SemiBold, Colors.White, An, TextAlignment.Center), 0, 170 + 88);
            // La isla ya instalada y un instalador más viejo: no se instala nada y se ofrece abrirla.
            bool masNueva = !quitar && Trabajo.HayMasNueva;
            var aviso = Texto(quitar
                    ? "Se quitará de tu PC junto con sus ajustes. Puedes volver a instalarla cuando quieras."
                    : masNueva
                        ? "Ya tienes la versión " + Trabajo.VersionInstalada.ToString(2)
                            + ", más nueva que este instalador (1.5). No hace falta instalar nada: borra este instalador viejo."
                        : "Tu música, tus avisos, el correo, el calendario y el clima, siempre a la vista en la parte de arriba de tu pantalla.",
                14.5, FontWeights.Normal, Gris, 560, TextAlignment.Center);
            aviso.TextWrapping = TextWrapping.Wrap;
            Poner(inicio, aviso, 100, 296 + 6);

            // In this branch the method returns early. There are no switches and no Empezar
            // button, only a button that opens the installed island and closes the window.
            if (masNueva) {
                // Nada que instalar: abrir la que hay y salir.
                Poner(inicio, Pastilla("Abrir la isla", 210, 46, Azul, () => {
                    Trabajo.AbrirInstalada();
                    Close();
                }), 275, 412);
                Poner(inicio, Texto("Versión 1.5 · Windows 10 y 11 · CytaVo Software Solutions",
                    11.5, FontWeights.Normal, Color.FromRgb(110, 110, 115), An, TextAlignment.Center), 0, 510 - 36);
                return;
            }

            if (!quitar) {
                // Las dos opciones de qué se va a instalar, las dos encendidas y se pueden apagar.
                var opciones = new StackPanel { Orientation = Orientation.Horizontal };
                opciones.Children.Add(Opcion("Iniciar con Windows", true, v => conWindows = v));
                opciones.Children.Add(new Border { Width = 28 });
                opciones.Children.Add(Opcion("Acceso en el menú Inicio", true, v => conAcceso = v));
                var cajaOpciones = new Grid { Width = An };
                opciones.HorizontalAlignment = HorizontalAlignment.Center;
                cajaOpciones.Children.Add(opciones);
                Poner(inicio, cajaOpciones, 0, 368);
            }

            // The label is Desinstalar, Actualizar when Trabajo.Instalada is true, or Instalar.
            // All three start Empezar.
            var boton = Pastilla(quitar ? "Desinstalar" : Trabajo.Instalada ? "Actualizar" : "Instalar", 210, 46, quitar ? Rojo : Azul, Empezar);
            Poner(inicio, boton, 275, 412);
            Poner(inicio, Texto("Versión 1.5 · Windows 10 y 11 · CytaVo Software Solutions",
                11.5, FontWeights.Normal, Color.FromRgb(110, 110, 115), An, TextAlignment.Center), 0, 510 - 36);
        }

        /// <summary>Una de las dos opciones: el interruptor azul y su letrero.</summary>
        private UIElement Opcion(string texto, bool encendida, Action<bool> cambiar) {
            // Each switch keeps its own on state in the closures and reports every change through
            // cambiar, which is how conWindows and conAcceso follow the UI.
            bool on = encendida;
            var pastilla = new StackPanel { Orientation = Orientation.Horizontal, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            var fondo = new Border { Width = 36, Height = 21, CornerRadius = new CornerRadius(10.5), Margin = new Thickness(0, 0, 9, 0) };
            var bolita = new Ellipse {
                Width = 17, Height = 17, Fill = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(2, 0, 0, 0),
            };
            // The thumb's travel is 15 px: a 36 px track minus the 17 px thumb leaves 19, minus
            // the 2 px left margin and a matching 2 px on the right.
            var mov = new TranslateTransform(on ? 15 : 0, 0);
            bolita.RenderTransform = mov;
            fondo.Child = bolita;
            Action pintar = () => fondo.Background = new SolidColorBrush(on ? Azul : Color.FromRgb(72, 72, 74));
            pintar();
            pastilla.Children.Add(fondo);
            pastilla.Children.Add(Texto(texto, 13, FontWeights.Medium, Color.FromRgb(229, 229, 234), double.NaN, TextAlignment.Left));
            ((FrameworkElement)pastilla.Children[1]).VerticalAlignment = VerticalAlignment.Center;
            // Swallowing the mouse-down keeps the chasis from starting a drag; the toggle happens
            // on release.
            pastilla.MouseLeftButtonDown += (p, e) => e.Handled = true;
            pastilla.MouseLeftButtonUp += (p, e) => {
                e.Handled = true;
                on = !on;
                pintar();
                // The animation starts from the thumb's current position, so a fast double click
                // reverses smoothly. BackEase overshoots slightly before settling.
                mov.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(on ? 15 : 0, TimeSpan.FromMilliseconds(220)) {
                        EasingFunction = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut },
                    });
                cambiar(on);
            };
            return pastilla;
        }

        /// <summary>El titulo y la barra que va de 0 a 380 px mientras se trabaja.</summary>
        private void ArmarProgreso() {
            Poner(lienzo, progreso, 0, 0);
            const double y = 380;
            // The text starts empty and is filled by the avance callback in Empezar.
            pasoTexto = Poner(progreso, Texto("", 14, FontWeights.Medium, Color.FromRgb(229, 229, 234), An, TextAlignment.Center), 0, y);

            // The 380 px track has its left edge at (760 − 380) / 2 = 190, so it spans 190 to 570,
            // centred on Cx. The blue bar shares that left edge and grows rightwards.
            Poner(progreso, new Border {
                Width = Cx, Height = 6, CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
            }, (An - Cx) / 2, y + 34);
            // The bar starts at width 0 and grows up to Cx, half the width (380 px), centred at x = 190.
            barra = Poner(progreso, new Border {
                Width = 0, Height = 6, CornerRadius = new CornerRadius(3),
                Background = new LinearGradientBrush(Azul, Color.FromRgb(90, 200, 250), 0),
            }, (An - Cx) / 2, y + 34);
        }

        /// <summary>La última: la marca verde, lo que ha pasado y el botón para cerrar.</summary>
        private void ArmarFinal() {
            Poner(lienzo, final, 0, 0);
            const double y = 342;

            // This grid must stay the first child of final, with the ellipse as its first child,
            // because Terminar finds the ellipse by those indexes to recolour it on error.
            var marca = new Grid { Width = 46, Height = 46 };
            marca.Children.Add(new Ellipse { Fill = new SolidColorBrush(Verde) });
            // Passing null as the first path and the tick as lineaGruesa draws the check with the
            // thicker 2.6 px stroke.
            marca.Children.Add(Icono(null, 24, Brushes.White, false, "M5,12.5 L10,17.5 L19,7"));
            Poner(final, marca, (An - 46) / 2, y);
            finalTitulo = Poner(final, Texto("", 17, FontWeights.SemiBold, Colors.White, An, TextAlignment.Center), 0, y + 54);
            finalTexto = Poner(final, Texto("", 12.5, FontWeights.Normal, Gris, 600, TextAlignment.Center), (An - 600) / 2, y + 82);
            finalTexto.TextWrapping = TextWrapping.Wrap;
            Poner(final, Pastilla("Listo", 150, 40, Color.FromRgb(58, 58, 60), Close), (An - 150) / 2, 100 + 366);
        }

        /// <summary>
        /// The guard stops a second run, for example when the update-only ContentRendered start
        /// meets a click.
        /// </summary>
        private void Empezar() {
            if (trabajando) return;
            trabajando = true;
            Mostrar(inicio, false);
            Mostrar(progreso, true);
            // avance may be called from the worker thread, so it posts to the UI thread. The
            // fraction f scales the width: f = 0.5 animates the bar to 190 px over 350 ms.
            Action<string, double> avance = (texto, f) => Dispatcher.BeginInvoke(new Action(() => {
                pasoTexto.Text = texto;
                barra.BeginAnimation(WidthProperty,
                    new DoubleAnimation(Cx * f, TimeSpan.FromMilliseconds(350)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }));

            // El trabajo corre en otro hilo para no congelar la ventana.
            var windows = conWindows;
            var acceso = conAcceso;
            var hilo = new System.Threading.Thread(() => {
                string error = null;
                try {
                    if (quitar) Trabajo.Desinstalar(avance);
                    else Trabajo.Instalar(windows, acceso, avance);
                } catch (Exception e) { error = e.Message; }
                // The 450 ms pause lets the last 350 ms bar animation finish before the screen
                // changes.
                System.Threading.Thread.Sleep(450);
                // Any exception message becomes the error text. Terminar always runs on the UI
                // thread, whether or not the work succeeded.
                Dispatcher.BeginInvoke(new Action(() => Terminar(error)));
            });
            // The worker runs as an STA thread. As a background thread it does not keep the
            // process alive if the window closes.
            hilo.SetApartmentState(System.Threading.ApartmentState.STA);
            hilo.IsBackground = true;
            hilo.Start();
        }

        private void Terminar(string error) {
            // Clearing trabajando here re-enables Escape, the close button and the Listo button's
            // Close.
            trabajando = false;
            Mostrar(progreso, false);
            Mostrar(final, true);
            if (error != null) {
                ((Grid)final.Children[0]).Children[0].SetValue(Shape.FillProperty, new SolidColorBrush(Rojo));
                finalTitulo.Text = quitar ? "No se pudo desinstalar" : "No se pudo instalar";
                finalTexto.Text = error;
                return;
            }
            if (quitar) {
                finalTitulo.Text = "La isla se quitó de tu PC";
                // An empty Trabajo.Aviso falls back to a thank-you text.
                finalTexto.Text = Trabajo.Aviso.Length > 0 ? Trabajo.Aviso : "Gracias por usar CytaVo.";
                return;
            }
            finalTitulo.Text = actualizacionSola ? "¡Listo! Ya tienes la versión 1.5" : "¡Listo! Tu isla ya está arriba de la pantalla";
            // En la actualización sola no hay nada que leer: a los 3 segundos se cierra.
            if (actualizacionSola && Trabajo.Aviso.Length == 0) {
                var cerrar = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                cerrar.Tick += (s, e) => { cerrar.Stop(); Close(); };
                cerrar.Start();
            }
            finalTexto.Text = Trabajo.Aviso.Length > 0 ? Trabajo.Aviso
                : "Pasa el ratón por ella para abrirla. Con Alt + Espacio buscas lo que quieras, y con el engranaje la configuras.";
        }

        /// <summary>Cambia de pantalla con un fundido: aparece o desaparece sin moverse.</summary>
        private static void Mostrar(UIElement e, bool ver) {
            // A screen being shown is made visible at opacity 0 before fading in. Calling Mostrar
            // on two screens together gives a cross-fade.
            if (ver) { e.Visibility = Visibility.Visible; e.Opacity = 0; }
            var a = new DoubleAnimation(ver ? 1 : 0, TimeSpan.FromMilliseconds(260));
            // A hidden screen is collapsed only after its fade ends, so it keeps showing while
            // fading and then stops taking space and clicks.
            if (!ver) a.Completed += (s, x) => e.Visibility = Visibility.Collapsed;
            e.BeginAnimation(OpacityProperty, a);
        }

        /// <summary>Minimizar y cerrar, pintados a mano, no los de Windows plantados arriba derecha.</summary>
        private UIElement BotonesVentana() {
            var caja = new StackPanel { Orientation = Orientation.Horizontal };
            // The minimize action works even during work; only the close action checks trabajando.
            caja.Children.Add(BotonVentana("M0,5.5 H10", false, () => WindowState = WindowState.Minimized));
            caja.Children.Add(BotonVentana("M0,0 L10,10 M10,0 L0,10", true, () => { if (!trabajando) Close(); }));
            return caja;
        }

        private Border BotonVentana(string simbolo, bool cerrar, Action accion) {
            var dibujo = new Path {
                Data = Geometry.Parse(simbolo),
                Stroke = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                StrokeThickness = cerrar ? 1.1 : 1,
                Width = 10, Height = 10,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            // The minimize line is drawn aliased so it stays crisp; the close cross keeps
            // antialiasing.
            if (!cerrar) RenderOptions.SetEdgeMode(dibujo, EdgeMode.Aliased);
            // The close button's top-right corner is rounded to follow the chasis corner.
            var boton = new Border {
                Width = 46, Height = 32, Background = Brushes.Transparent, Child = dibujo,
                CornerRadius = cerrar ? new CornerRadius(0, 17, 0, 0) : new CornerRadius(0),
            };
            bool encima = false, abajo = false;
            Action pintar = () => {
                if (cerrar)
                    boton.Background = abajo ? new SolidColorBrush(Color.FromRgb(178, 39, 26))
                        : encima ? new SolidColorBrush(Color.FromRgb(196, 43, 28)) : Brushes.Transparent;
                else
                    boton.Background = abajo ? new SolidColorBrush(Color.FromArgb(16, 255, 255, 255))
                        : encima ? new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)) : Brushes.Transparent;
            };
            boton.MouseEnter += (s, e) => { encima = true; pintar(); };
            boton.MouseLeave += (s, e) => { encima = false; abajo = false; pintar(); };
            // Capturing the mouse makes the release reach this button even if the pointer has
            // moved off it.
            boton.MouseLeftButtonDown += (s, e) => { abajo = true; pintar(); boton.CaptureMouse(); e.Handled = true; };
            boton.MouseLeftButtonUp += (s, e) => {
                // The action runs only if encima was true at release. Leaving the button clears
                // both flags.
                bool arriba = encima;
                abajo = false;
                boton.ReleaseMouseCapture();
                pintar();
                e.Handled = true;
                if (arriba) accion();
            };
            return boton;
        }

        /// <summary>
        /// Pill-shaped button: a corner radius of half the height rounds the ends fully, and the
        /// glow uses the fill colour.
        /// </summary>
        private Border Pastilla(string texto, double ancho, double alto, Color color, Action accion) {
            var boton = new Border {
                Width = ancho, Height = alto, CornerRadius = new CornerRadius(alto / 2),
                Background = new SolidColorBrush(color), Cursor = Cursors.Hand,
                Child = Texto(texto, 15, FontWeights.SemiBold, Colors.White, double.NaN, TextAlignment.Center),
                Effect = new DropShadowEffect { Color = color, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.45 },
            };
            ((FrameworkElement)boton.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)boton.Child).VerticalAlignment = VerticalAlignment.Center;
            // Al apretarlos no se oscurecen: se encogen un pelín.
            var esc = new ScaleTransform(1, 1);
            boton.RenderTransform = esc;
            boton.RenderTransformOrigin = new Point(0.5, 0.5);
            boton.MouseEnter += (s, e) => boton.Opacity = 0.9;
            // Leaving resets the press shrink, so a press dragged off the button does not stay at
            // 0.96.
            boton.MouseLeave += (s, e) => { boton.Opacity = 1; esc.ScaleX = esc.ScaleY = 1; };
            boton.MouseLeftButtonDown += (s, e) => { e.Handled = true; esc.ScaleX = esc.ScaleY = 0.96; };
            // The action runs on any left release received here, with no check that the press
            // began on this button.
            boton.MouseLeftButtonUp += (s, e) => { e.Handled = true; esc.ScaleX = esc.ScaleY = 1; accion(); };
            return boton;
        }

        /// <summary>
        /// A NaN width leaves the block to size itself to its text. Text never takes hits, so
        /// clicks reach the button or switch it sits in.
        /// </summary>
        private TextBlock Texto(string t, double tam, FontWeight peso, Color color, double ancho, TextAlignment al) {
            var tb = new TextBlock {
                Text = t, FontFamily = inter, FontSize = tam, FontWeight = peso,
                Foreground = new SolidColorBrush(color), TextAlignment = al, IsHitTestVisible = false,
            };
            if (!double.IsNaN(ancho)) tb.Width = ancho;
            return tb;
        }

        /// <summary>Un dibujo de trazo escalado sobre un cuadro de 24.</summary>
        private static Viewbox Icono(string linea, double tam, Brush color, bool relleno = false, string lineaGruesa = null) {
            var cv = new Canvas { Width = 24, Height = 24 };
            var data = linea != null ? linea : lineaGruesa;
            var path = new Path {
                Data = Geometry.Parse(data),
                Stroke = color, StrokeThickness = lineaGruesa != null ? 2.6 : 1.9,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            };
            if (relleno) path.Fill = color;
            cv.Children.Add(path);
            return new Viewbox { Width = tam, Height = tam, Child = cv, IsHitTestVisible = false };
        }

        /// <summary>
        /// Returns the element with its own type, so callers can place it and keep it in a field in
        /// one step.
        /// </summary>
        private static T Poner<T>(Canvas c, T e, double x, double y) where T : UIElement {
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e); return e;
        }

        /// <summary>
        /// Reads an embedded manifest resource by exact name; GetManifestResourceStream gives null
        /// when no resource has that name.
        /// </summary>
        private static System.IO.Stream Recurso(string nombre) {
            return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre);
        }

        /// <summary>Carga una imagen de los recursos; si falla, no devuelve nada.</summary>
        private static ImageSource Imagen(string nombre, int alto) {
            // Any failure, including a missing resource, returns null, which leaves the Image
            // empty instead of stopping the window from building.
            try {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze then makes the bitmap
                // read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = Recurso(nombre);
                if (alto > 0) bmp.DecodePixelHeight = alto;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Inter, sacada de los recursos a una carpeta temporal nueva cada vez; si algo falla, Segoe UI.
        /// </summary>
        private static FontFamily CargarInter() {
            try {
                // Se borran las de instalaciones anteriores (las que están en uso no se pueden y se dejan).
                string raiz = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CytaVoInstalador-letras");
                // Each folder is deleted separately and every error is ignored, so a folder that
                // cannot be deleted is skipped without stopping the rest.
                try { foreach (var vieja in System.IO.Directory.GetDirectories(raiz)) try { System.IO.Directory.Delete(vieja, true); } catch (Exception) { } } catch (Exception) { }
                // A new GUID folder each run means CreateNew never meets a file from an earlier
                // run.
                string carpeta = System.IO.Path.Combine(raiz, Guid.NewGuid().ToString("N"));
                System.IO.Directory.CreateDirectory(carpeta);
                // If a font resource is missing, Recurso gives null and CopyTo throws, which sends
                // the whole method to the Segoe UI fallback.
                foreach (var nombre in new[] { "Inter-Regular.ttf", "Inter-Medium.ttf", "Inter-SemiBold.ttf" })
                    using (var ttf = Recurso("carga/letras/" + nombre))
                    using (var salida = new System.IO.FileStream(System.IO.Path.Combine(carpeta, nombre), System.IO.FileMode.CreateNew))
                        ttf.CopyTo(salida);
                // The base URI needs a trailing backslash to be read as a folder. The family
                // string looks for Inter in that folder and falls back to Segoe UI for any glyph
                // it lacks.
                return new FontFamily(new Uri(carpeta.TrimEnd('\\') + "\\"), "./#Inter, Segoe UI");
            } catch (Exception) {
                return new FontFamily("Segoe UI");
            }
        }
    }
}
