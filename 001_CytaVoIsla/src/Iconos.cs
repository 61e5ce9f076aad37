/*
 * Fetches the shell's own image for a file path or AppsFolder entry at a requested square size,
 * and turns it into a frozen WPF ImageSource. De creates a shell item from the path, asks it for
 * an HBITMAP, passes it to DesdeHbitmap, and then deletes it. DesdeHbitmap copies 32-bit DIB
 * pixels directly, flipping bottom-up rows, and falls back to WPF's HBITMAP interop for other
 * bitmaps. Results, including failures as null, are kept in a static dictionary keyed by path and
 * size.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CytaVo.Isla
{
    // Iconos REALES (los de verdad) a través de la API del shell de Windows:
    // SHCreateItemFromParsingName (shell32) + IShellItemImageFactory, que da la
    // imagen oficial en el tamaño pedido. Cubre archivos sueltos y entradas del
    // AppsFolder (aplicaciones de la Microsoft Store). Si falla, devuelve null.
    internal static class Iconos
    {
        /// <summary>
        /// Keys look like "C:\a.txt|32"; a null value records a failed lookup so it is not retried.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> cache = new Dictionary<string, ImageSource>();

        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so De checks it against 0.
            /// </summary>
            [PreserveSig]
            int GetImage(SIZE tam, int banderas, out IntPtr hbm);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, which De catches and
        /// caches as null.
        /// </summary>
        [DllImport("shell32.dll", PreserveSig = false, CharSet = CharSet.Unicode)]
        private static extern void SHCreateItemFromParsingName(
            string ruta, IntPtr bc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid iid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr o);

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAP
        {
            public int bmType;
            public int bmWidth;
            public int bmHeight;
            public int bmWidthBytes;
            public ushort bmPlanes;
            public ushort bmBitsPixel;
            public IntPtr bmBits;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DIBSECTION
        {
            public BITMAP dsBm;
            public BITMAPINFOHEADER dsBmih;
            /// <summary>
            /// These three ints take the place of the colour-mask fields, so dshSection and
            /// dsOffset land at their native offsets.
            /// </summary>
            public int f0, f1, f2;
            public IntPtr dshSection;
            public int dsOffset;
        }

        [DllImport("gdi32.dll")]
        private static extern int GetObject(IntPtr h, int n, ref DIBSECTION ds);

        // Cacheado por ruta + tamaño (también los fallos, como null).
        public static ImageSource De(string ruta, int tam)
        {
            string clave = ruta + "|" + tam;
            ImageSource cached;
            if (cache.TryGetValue(clave, out cached)) return cached;
            ImageSource src = null;
            try
            {
                IShellItemImageFactory factory;
                SHCreateItemFromParsingName(ruta, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out factory);
                IntPtr hbm;
                SIZE s = new SIZE { cx = tam, cy = tam };
                // Flags 0 request the default image; success is only HRESULT 0 together with a
                // non-zero handle.
                bool bien = factory.GetImage(s, 0, out hbm) == 0;
                if (bien && hbm != IntPtr.Zero)
                {
                    try
                    {
                        src = DesdeHbitmap(hbm);
                    }
                    finally
                    {
                        // The GDI bitmap is deleted even if conversion throws; the ImageSource
                        // holds its own pixel copy.
                        DeleteObject(hbm);
                    }
                }
                Marshal.ReleaseComObject(factory);
            }
            catch (Exception) { }
            // Past 300 entries the whole cache is emptied rather than evicting single items.
            if (cache.Count > 300) cache.Clear();
            cache[clave] = src;
            return src;
        }

        private static ImageSource DesdeHbitmap(IntPtr hbm)
        {
            DIBSECTION sec = new DIBSECTION();
            // Falls back when GetObject fails, the bitmap has no directly readable bits, or it is
            // not 32 bits per pixel.
            if (GetObject(hbm, Marshal.SizeOf(typeof(DIBSECTION)), ref sec) == 0 ||
                sec.dsBm.bmBits == IntPtr.Zero || sec.dsBm.bmBitsPixel != 32)
            {
                BitmapSource fallback = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hbm,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Frozen so the image can be used from threads other than the one that created it.
                fallback.Freeze();
                return fallback;
            }

            int ancho = sec.dsBm.bmWidth;
            int alto = sec.dsBm.bmHeight;
            int paso = sec.dsBm.bmWidthBytes;
            // paso is the bytes per row reported by GDI, so a 32×32 image at 32 bits gives 128 ×
            // 32 = 4096 bytes.
            byte[] pixeles = new byte[paso * alto];
            Marshal.Copy(sec.dsBm.bmBits, pixeles, 0, pixeles.Length);

            // Acepta tanto DIBSECTION con el origen arriba como el estándar
            // bottom-up; siempre entrega un formato Pbgra32 con filas de arriba.
            if (sec.dsBmih.biHeight > 0)
            {
                byte[] ordenado = new byte[pixeles.Length];
                for (int y = 0; y < alto; y++)
                {
                    // Row y goes to row alto − 1 − y; with alto 32, row 0 becomes row 31.
                    Buffer.BlockCopy(pixeles, y * paso, ordenado, (alto - 1 - y) * paso, paso);
                }
                pixeles = ordenado;
            }

            // Created at 96 DPI with the same row stride as the copied buffer.
            BitmapSource bmp = BitmapSource.Create(
                ancho, alto, 96, 96, System.Windows.Media.PixelFormats.Pbgra32,
                null, pixeles, paso);
            bmp.Freeze();
            return bmp;
        }
    }
}
