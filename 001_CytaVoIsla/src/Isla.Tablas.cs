/*
 * Holds window-wide constants and helpers for Isla. It includes a generated PNG image and small
 * handlers that pass volume, brightness, music and refresh events to the window's Dispatcher. It
 * also handles file-drag feedback and declares the Win32 structures used with native calls. Aviso
 * and Alerta connect the notification source to Alertar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace CytaVo.Isla
{
    internal partial class Isla : Window
    {
        /// <summary>
        /// Tabs sit edge to edge: 70+51=121, 121+103=224, and so on, up to 425+68=493.
        /// </summary>
        static readonly double[] TabX = { 70, 121, 224, 287, 355, 425 };
        static readonly double[] TabAncho = { 51, 103, 63, 68, 70, 68 };
        /// <summary>
        /// Each of the three light arrays has four entries, so they line up by position.
        /// </summary>
        static readonly double[] LuzGrosor = { 5, 1.4, 1.4, 1.7 }, LuzLargo = { 120, 180, 100, 40 }, LuzOpacidad = { 0.6, 0.20, 0.45, 1.0 };
        static readonly System.Globalization.CultureInfo Es = new System.Globalization.CultureInfo("es-ES");
        /// <summary>
        /// True only when the variable is exactly "1".
        /// </summary>
        static readonly bool conDiag = Environment.GetEnvironmentVariable("CYTAVO_ISLA_DIAG") == "1";
        static readonly Color Violeta = Color.FromRgb(0xBF, 0x5A, 0xF2);
        /// <summary>
        /// Static, so every Isla shares this cache.
        /// </summary>
        static readonly Dictionary<string, ImageSource> dibujados = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Draws a 256×256 diagonal gradient with a translucent circle (alpha 0x90) centred at
        /// (170,90). It renders the drawing at 96 DPI and returns the result as PNG bytes.
        /// </summary>
        static byte[] CaratulaDePrueba()
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(0xFF, 0x7A, 0x2F), Color.FromRgb(0xD8, 0x1B, 0x60), 45),
                                 null, new Rect(0, 0, 256, 256));
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x90, 0xFF, 0xD3, 0x6E)), null, new Point(170, 90), 60, 60);
            }
            var bmp = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            var ms = new MemoryStream();
            png.Save(ms);
            return ms.ToArray();
        }

        void AlRecibirMusica(EstadoMusica e)
        {
            // Events may arrive off the UI thread; BeginInvoke queues the work on the window's
            // thread without blocking the caller.
            Dispatcher.BeginInvoke(new Action(() => AlLlegarMusica(e)));
        }

        void VolumenCambio(float n, bool m, bool yo)
        {
            // Only the yo flag is passed on; the level and mute arguments are not used.
            Dispatcher.BeginInvoke(new Action(() => AlCambiarVolumen(yo)));
        }
        void BrilloCambio(int n)
        {
            // The brightness value is not passed on.
            Dispatcher.BeginInvoke(new Action(() => AlCambiarBrillo()));
        }

        void AvisoLlegado(Aviso a)
        {
            Alertar(new Alerta { Tipo = "aviso", Aviso = a });
        }

        void AvisoRecibido(Aviso a)
        {
            Alertar(new Alerta { Tipo = "aviso", Aviso = a });
        }

        void PedirRefresco()
        {
            Dispatcher.BeginInvoke(new Action(() => Refrescar()));
        }

        void AlPreparar(object s, EventArgs e)
        {
            Preparar();
        }

        void AlPerderFoco(object s, EventArgs e)
        {
            if (buscando) CerrarBuscador();
        }

        static void AlArrastrarEncima(object s, DragEventArgs e)
        {
            // Shows the copy cursor only for dropped files; Handled stops default drag handling.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void AlSalirArrastre(object s, DragEventArgs e)
        {
            arrastrandoArchivo = false;
            // Clears the drag flag before the drop-zone mark is removed.
            MarcarZona(false);
        }

        /// <summary>
        /// Sequential layout keeps field order matching the native struct; cbSize must hold the
        /// struct size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct APPBARDATA { public int cbSize; public IntPtr hWnd; public uint uCallbackMessage; public uint uEdge; public RECT rc; public IntPtr lParam; }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }

        /// <summary>
        /// As with APPBARDATA, cbSize must be set before use; rcWork is the monitor area without
        /// taskbars.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public int dwFlags; }
    }

    /// <summary>Un aviso tal como vino de Windows: quien escribe y que dice.</summary>
    internal class Aviso
    {
        /// <summary>
        /// Empty by default, so the Length checks in Revisar never meet null.
        /// </summary>
        public string App = "", Titulo = "", Texto = "";
        /// <summary>
        /// Null when no logo could be read.
        /// </summary>
        public byte[] Logo;
        public bool EsCorreo;
        public string Icono;
        public Color ColorLogo;
    }
}
