/*
 * Builds the shared visual pieces of the screens: line icons drawn from 24-by-24 path data, a
 * fixed colour palette, frozen brushes, and clickable round buttons and pills. Icono stacks an
 * optional filled path and an optional stroked path on a 24-unit canvas and lets a Viewbox scale
 * it to any size, so every path constant is drawn in that coordinate space. Tocable is the common
 * press behaviour wired into BotonRedondo and Pastilla. It keeps a per-element pressed flag in its
 * closures and animates feedback through Fundir and Escalar. Deslizador is a separate horizontal
 * slider that keeps a value clamped to 0..1 and reports user changes through a callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaCursors = System.Windows.Input.Cursors;
using MediaImage = System.Windows.Controls.Image;
using MediaPanel = System.Windows.Controls.Panel;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace CytaVo.Isla
{
    // ── Las piezas que comparten las pantallas ─────────────────────────────────
    // Iconos de líneas finas, colores y botones que reaccionan al pulsarlos.

    internal static class Piezas
    {
        /// <summary>
        /// Path markup in the 24-by-24 space of the canvas Icono builds; each string is passed to
        /// Icono as its filled or stroked shape and parsed there by Geometry.Parse, so a malformed
        /// string only fails when an icon is built from it.
        /// </summary>
        public const string Play = "M6,3 L21,12 L6,21 Z";
        public const string Pausa = "M5,3 H10 V21 H5 Z M14,3 H19 V21 H14 Z";
        public const string Siguiente = "M1,5 L12,12 L1,19 Z M12,5 L23,12 L12,19 Z";
        public const string Anterior = "M23,5 L12,12 L23,19 Z M12,5 L1,12 L12,19 Z";
        public const string Nota = "M8,4 L20,2 L20,15.5 A3.2,3.2 0 1 1 18,12.6 L18,6.2 L10,7.6 L10,17.5 A3.2,3.2 0 1 1 8,14.6 Z";
        public const string Parlante = "M3,9 H7 L12,4.5 V19.5 L7,15 H3 Z";
        public const string Ondas = "M15.5,8.5 A5,5 0 0 1 15.5,15.5 M18.5,5.5 A9.2,9.2 0 0 1 18.5,18.5";
        public const string Mudo = "M16,9.5 L21,14.5 M21,9.5 L16,14.5";
        public const string SolCentro = "M12,7.6 A4.4,4.4 0 1 1 11.99,7.6 Z";
        public const string SolRayos = "M12,1.8 V3.6 M12,20.4 V22.2 M1.8,12 H3.6 M20.4,12 H22.2 M4.8,4.8 L6.1,6.1 M17.9,17.9 L19.2,19.2 M4.8,19.2 L6.1,17.9 M17.9,6.1 L19.2,4.8";
        public const string Rayo = "M13.5,2 L4.5,13.5 H11 L10,22 L19.5,10 H13 Z";
        public const string Lupa = "M10.5,3.5 A6.5,6.5 0 1 1 10.49,3.5 Z M15.4,15.4 L21,21";
        public const string Reloj = "M12,5.5 A7.8,7.8 0 1 1 11.99,5.5 Z M12,9.5 V13.6 L14.6,15.2 M9.4,2.4 H14.6";
        public const string Bandeja = "M3,13 L5.6,5 H18.4 L21,13 V19.5 H3 Z M3,13 H8.2 L9.6,15.6 H14.4 L15.8,13 H21";
        public const string Compartir = "M12,3 V14.5 M8,7 L12,3 L16,7 M5.5,11 V20.5 H18.5 V11";
        public const string Cerrar = "M7,7 L17,17 M17,7 L7,17";
        public const string Casa = "M3.5,11 L12,3.8 L20.5,11 M6,9 V20 H18 V9";
        public const string Calendario = "M4,6 H20 V20 H4 Z M4,10 H20 M8,3.5 V7 M16,3.5 V7";

        /// <summary>
        /// Mutable static field read by Texto and Pastilla when they build a text element, so
        /// changing it affects only elements created afterwards.
        /// </summary>
        public static FontFamily Inter = new FontFamily("Segoe UI");

        public static readonly MediaColor Gris = MediaColor.FromRgb(152, 152, 157);
        public static readonly MediaColor GrisClaro = MediaColor.FromRgb(229, 229, 234);
        public static readonly MediaColor Gris2 = MediaColor.FromRgb(44, 44, 46);
        public static readonly MediaColor Gris3 = MediaColor.FromRgb(58, 58, 60);
        public static readonly MediaColor Naranja = MediaColor.FromRgb(255, 159, 10);
        public static readonly MediaColor Verde = MediaColor.FromRgb(48, 209, 88);
        public static readonly MediaColor Rojo = MediaColor.FromRgb(255, 69, 58);
        public static readonly MediaColor Azul = MediaColor.FromRgb(10, 132, 255);
        // El acento antes de que una carátula ponga el suyo.
        public static readonly MediaColor Rosa = MediaColor.FromRgb(255, 55, 95);

        // Las barras del ecualizador.
        public const int Palos = 4;

        /// <summary>
        /// A frozen brush can no longer change and can be shared between elements; the alpha
        /// overload also goes through here, so every brush built by Pincel is frozen.
        /// </summary>
        public static SolidColorBrush Pincel(MediaColor c)
        {
            var pincel = new SolidColorBrush(c);
            pincel.Freeze();
            return pincel;
        }

        /// <summary>
        /// Keeps the RGB of c and replaces only its alpha; for example Pincel(128, White) gives
        /// white at about half opacity, as the battery outline uses.
        /// </summary>
        public static SolidColorBrush Pincel(byte a, MediaColor c)
        {
            return Pincel(MediaColor.FromArgb(a, c.R, c.G, c.B));
        }

        /// <summary>
        /// The width is fixed and wrapping is off, so long text is cut with an ellipsis on one
        /// line; hit testing is off so clicks reach whatever lies beneath.
        /// </summary>
        public static TextBlock Texto(double tam, FontWeight peso, MediaColor color, double ancho)
        {
            return new TextBlock
            {
                FontFamily = Inter,
                FontSize = tam,
                FontWeight = peso,
                Foreground = Pincel(color),
                Width = ancho,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Extension method that positions the element before adding it and returns it typed as T
        /// so the caller can keep configuring it.
        /// </summary>
        public static T Poner<T>(this Canvas c, T e, double x, double y) where T : UIElement
        {
            Canvas.SetLeft(e, x);
            Canvas.SetTop(e, y);
            c.Children.Add(e);
            return e;
        }

        /// <summary>
        /// Either path may be null to skip that layer. The filled layer also gets a thin 1.2 stroke
        /// of the same colour so its corners round off, while only the line layer uses grosor and
        /// round caps. The Viewbox scales the 24-unit canvas to tam, so grosor 2 at tam 12 draws at
        /// scale 0.5, about 1 unit thick.
        /// </summary>
        public static Viewbox Icono(string relleno, string linea, double tam, MediaBrush color, double grosor)
        {
            var lienzo = new Canvas { Width = 24, Height = 24 };
            if (relleno != null)
                lienzo.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(relleno),
                    Fill = color,
                    Stroke = color,
                    StrokeThickness = 1.2,
                    StrokeLineJoin = PenLineJoin.Round
                });
            if (linea != null)
                lienzo.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(linea),
                    Stroke = color,
                    StrokeThickness = grosor,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                });
            return new Viewbox { Width = tam, Height = tam, Child = lienzo, IsHitTestVisible = false };
        }

        // Resalta al pasar por encima, encoge al apretar y solo actúa si el
        // botón se soltó sobre el mismo elemento que se apretó.
        public static void Tocable(FrameworkElement e, UIElement resalte, double opResalte, Action accion)
        {
            e.Cursor = MediaCursors.Hand;
            var esc = new ScaleTransform(1, 1);
            e.RenderTransform = esc;
            e.RenderTransformOrigin = new Point(0.5, 0.5);
            // Pressed flag shared by the four handlers below; only a press on this element sets
            // it, so a press begun elsewhere and released here does not run accion.
            bool apretado = false;
            e.MouseEnter += (s, a) =>
            {
                if (resalte != null) Fundir(resalte, opResalte);
            };
            e.MouseLeave += (s, a) =>
            {
                // Leaving clears the flag and restores the scale, so dragging out and back in
                // before releasing cancels the action.
                if (resalte != null) Fundir(resalte, 0);
                Escalar(esc, 1);
                apretado = false;
            };
            e.MouseLeftButtonDown += (s, a) =>
            {
                apretado = true;
                Escalar(esc, 0.88);
                // Marking the press handled keeps parent elements from reacting to the same click.
                a.Handled = true;
            };
            e.MouseLeftButtonUp += (s, a) =>
            {
                Escalar(esc, 1);
                // Every release is logged, with notes when no press preceded it or the element is
                // disabled, before deciding whether to run accion.
                Diagnostico.Anotar("toque: " + Quien(e) + (apretado ? "" : " (sin apretar antes)") + (e.IsEnabled ? "" : " (desactivado)"));
                if (apretado && e.IsEnabled && accion != null) accion();
                apretado = false;
                a.Handled = true;
            };
        }

        /// <summary>
        /// Gives the log a readable name: the text of a Border's TextBlock child, or of the first
        /// TextBlock inside a Border's Grid child, as in a Pastilla. Anything else, such as the
        /// Grid of a BotonRedondo, is named by its type and its canvas position.
        /// </summary>
        private static string Quien(FrameworkElement e)
        {
            var borde = e as Border;
            if (borde != null && borde.Child is TextBlock)
                return "«" + ((TextBlock)borde.Child).Text + "»";
            if (borde != null && borde.Child is Grid)
            {
                foreach (var hijo in ((Grid)borde.Child).Children)
                    if (hijo is TextBlock) return "«" + ((TextBlock)hijo).Text + "»";
            }
            return e.GetType().Name + " en " + (int)Canvas.GetLeft(e) + "," + (int)Canvas.GetTop(e);
        }

        public static Grid BotonRedondo(string relleno, string linea, double lado, double tamIcono, double corrimiento, Action accion)
        {
            // The transparent background makes the whole square catch the mouse, not only the
            // visible icon strokes.
            var caja = new Grid { Width = lado, Height = lado, Background = MediaBrushes.Transparent };
            var brillo = new Ellipse { Fill = MediaBrushes.White, Opacity = 0 };
            var icono = Icono(relleno, linea, tamIcono, MediaBrushes.White, 2);
            // corrimiento shifts the icon right by that many units through its left margin.
            icono.Margin = new Thickness(corrimiento, 0, 0, 0);
            caja.Children.Add(brillo);
            caja.Children.Add(icono);
            // The white ellipse behind the icon fades to 0.14 opacity on hover as the round
            // highlight.
            Tocable(caja, brillo, 0.14, accion);
            return caja;
        }

        public static Border Pastilla(string texto, double ancho, double alto, MediaColor fondo, MediaColor letra, double tam, Action accion)
        {
            var rotulo = new TextBlock
            {
                Text = texto,
                FontFamily = Inter,
                FontSize = tam,
                FontWeight = FontWeights.SemiBold,
                Foreground = Pincel(letra),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The highlight shares the pill's radius of half the height, so the 0.12 hover glow
            // follows the rounded ends.
            var brillo = new Border { Background = MediaBrushes.White, Opacity = 0, CornerRadius = new CornerRadius(alto / 2) };
            var interior = new Grid();
            interior.Children.Add(brillo);
            interior.Children.Add(rotulo);
            var pastilla = new Border
            {
                Width = ancho,
                Height = alto,
                CornerRadius = new CornerRadius(alto / 2),
                Background = Pincel(fondo),
                Child = interior
            };
            Tocable(pastilla, brillo, 0.12, accion);
            return pastilla;
        }

        public static void Fundir(UIElement e, double a)
        {
            // BeginAnimation replaces any running opacity animation, so quick enter and leave
            // sequences do not pile up; once finished the animation keeps holding the target
            // value.
            e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(a, TimeSpan.FromMilliseconds(160)));
        }

        // Encoger es rápido y suave; volver al tamaño normal rebota un poco.
        public static void Escalar(ScaleTransform t, double a)
        {
            // Example: a press calls this with 0.88, a 110 ms quadratic shrink; the release calls
            // it with 1, a 420 ms elastic return with one overshoot. One animation object drives
            // both axes so they stay in step.
            var anim = new DoubleAnimation(a, TimeSpan.FromMilliseconds(a < 1 ? 110 : 420));
            anim.EasingFunction = a < 1
                ? new QuadraticEase()
                : new ElasticEase { Oscillations = 1, Springiness = 6 };
            t.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            t.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// Battery glyph 27 by 13: a half-transparent rounded outline, a small terminal at the
        /// right edge, and an 18-by-9 white fill handed back through relleno for the caller to
        /// adjust.
        /// </summary>
        public static Canvas Pila(out MediaRectangle relleno)
        {
            var lienzo = new Canvas { Width = 27, Height = 13, IsHitTestVisible = false };
            lienzo.Children.Add(new MediaRectangle
            {
                Width = 24,
                Height = 13,
                RadiusX = 3.6,
                RadiusY = 3.6,
                Stroke = Pincel(128, MediaColors.White),
                StrokeThickness = 1
            });
            var punta = new MediaRectangle { Width = 1.8, Height = 4.6, RadiusX = 0.9, RadiusY = 0.9, Fill = Pincel(128, MediaColors.White) };
            Poner(lienzo, punta, 24.8, 4.2);
            relleno = new MediaRectangle { Width = 18, Height = 9, RadiusX = 2, RadiusY = 2, Fill = MediaBrushes.White };
            Poner(lienzo, relleno, 2, 2);
            return lienzo;
        }
    }

    /// <summary>
    /// Horizontal slider: a 6-high track with a left-aligned fill whose width is ancho times Valor;
    /// both thicken to 10 while hovered and during a drag.
    /// </summary>
    internal class Deslizador : Grid
    {
        private readonly Border pista;
        private readonly Border relleno;
        private readonly double ancho;
        private double valor;
        private bool arrastrando;

        /// <summary>
        /// Called with the new value after a press, drag or wheel step, but not when Valor is set
        /// from code.
        /// </summary>
        public Action<double> AlCambiar;

        public bool Arrastrando { get { return arrastrando; } }

        public Deslizador(double ancho)
        {
            this.ancho = ancho;
            Width = ancho;
            Height = 24;
            // The transparent background makes the whole 24-high strip clickable, not only the
            // thin track.
            Background = MediaBrushes.Transparent;
            Cursor = MediaCursors.Hand;
            pista = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = Piezas.Pincel(56, MediaColors.White),
                VerticalAlignment = VerticalAlignment.Center
            };
            relleno = new Border
            {
                Height = 6,
                Width = 0,
                CornerRadius = new CornerRadius(3),
                Background = MediaBrushes.White,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Children.Add(pista);
            Children.Add(relleno);

            MouseEnter += (s, e) => Grosor(10);
            MouseLeave += (s, e) =>
            {
                if (!arrastrando) Grosor(6);
            };
            MouseLeftButtonDown += (s, e) =>
            {
                // Capturing the mouse keeps moves and the release arriving here even when the
                // pointer leaves the control mid-drag.
                CaptureMouse();
                arrastrando = true;
                Mover(e.GetPosition(this).X);
                e.Handled = true;
            };
            MouseMove += (s, e) =>
            {
                if (arrastrando) Mover(e.GetPosition(this).X);
            };
            MouseLeftButtonUp += (s, e) =>
            {
                arrastrando = false;
                ReleaseMouseCapture();
                // If the pointer left during the drag, the thinning that MouseLeave skipped
                // happens now.
                if (!IsMouseOver) Grosor(6);
                e.Handled = true;
            };
            // Losing the capture mid-drag (another window takes the mouse) ends the drag too.
            LostMouseCapture += (s, e) =>
            {
                arrastrando = false;
                if (!IsMouseOver) Grosor(6);
            };
            MouseWheel += (s, e) =>
            {
                // One wheel notch (Delta 120) moves the value by 0.04, so 25 notches cross the
                // whole range; the setter clamps the result.
                Valor = valor + e.Delta / 120.0 * 0.04;
                if (AlCambiar != null) AlCambiar(valor);
                e.Handled = true;
            };
        }

        private void Grosor(double h)
        {
            // Track and fill share one animation so their heights stay equal; the corner radius
            // jumps at once to half the target height instead of animating.
            var anim = new DoubleAnimation(h, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase() };
            pista.BeginAnimation(FrameworkElement.HeightProperty, anim);
            relleno.BeginAnimation(FrameworkElement.HeightProperty, anim);
            var radio = new CornerRadius(h / 2);
            pista.CornerRadius = radio;
            relleno.CornerRadius = radio;
        }

        private void Mover(double x)
        {
            // Example: with ancho 200, a press at x = 50 gives 0.25; while captured, positions
            // left of 0 or past 200 clamp to 0 and 1.
            Valor = x / ancho;
            if (AlCambiar != null) AlCambiar(valor);
        }

        public double Valor
        {
            get { return valor; }
            set
            {
                // Clamped to 0..1 first, so the fill can never be wider than the track.
                valor = Math.Max(0, Math.Min(1, value));
                relleno.Width = ancho * valor;
            }
        }
    }
}
