/*
 * Exchanges JSON messages with a separate browser program through WM_COPYDATA. Mandar serializes a
 * dictionary to UTF-8 and sends it with a timeout, and Leer unpacks an incoming message after
 * checking its tag, size and sending process. Target windows are found by enumerating visible
 * top-level windows of a given class whose owning process runs the browser executable, which
 * EsDelPrograma checks from the process image path. Abrir and Buscar first try to hand the request
 * to a running browser window, then start the installed executable or the system's default
 * handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace CytaVo.Isla
{
    // Comunicación con el programa del navegador mediante WM_COPYDATA. Si no hay
    // nadie escuchando, se abre el programa o el navegador predeterminado.
    internal static class Puente
    {
        public const int Mensaje = 0x4A;
        public static IntPtr Isla;
        /// <summary>
        /// Tag written into dwData of each outgoing message and required in each incoming one.
        /// </summary>
        private static readonly IntPtr Marca = new IntPtr(0xA115AF);

        /// <summary>
        /// Field order and sizes must match the native structure, since Marshal.PtrToStructure
        /// reads it straight from the sender's pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        private delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint acceso, bool hereda, uint pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr p, int f, StringBuilder s, ref int n);

        // Con tiempo límite: si nadie responde, no se queda colgado.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr h, int msg, IntPtr w, ref COPYDATASTRUCT l, int flags, int ms, out IntPtr r);

        public static bool Activo { get { return Interruptores.Activo("navegador"); } }

        /// <summary>
        /// Per-user location under the local application data folder; Instalado only checks that
        /// the file exists there.
        /// </summary>
        public static string ExeNavegador
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "CytaVo", "Navegador", "cytavo_navegador.exe");
            }
        }

        public static bool Instalado { get { return File.Exists(ExeNavegador); } }

        // Solo se aceptan mensajes con nuestra marca que vengan del programa del navegador.
        public static Dictionary<string, object> Leer(IntPtr desde, IntPtr datos)
        {
            try
            {
                var cds = (COPYDATASTRUCT)Marshal.PtrToStructure(datos, typeof(COPYDATASTRUCT));
                // Rejects a missing tag and payloads outside 1..65536 bytes before anything is
                // copied, so empty or oversized messages never allocate a buffer.
                if (cds.dwData != Marca || cds.cbData <= 0 || cds.cbData > 65536) return null;
                if (!EsDelPrograma(desde, "cytavo_navegador.exe")) return null;
                var buf = new byte[cds.cbData];
                Marshal.Copy(cds.lpData, buf, 0, cds.cbData);
                var texto = Encoding.UTF8.GetString(buf);
                // Anything other than a JSON object, such as a bare array or string, comes back as
                // null, and so does any exception, including malformed JSON.
                return new JavaScriptSerializer().DeserializeObject(texto) as Dictionary<string, object>;
            }
            catch (Exception) { return null; }
        }

        // Si la ventana anotada ya no existe, se vuelve a buscar una sola vez.
        public static bool Mandar(IntPtr yo, IntPtr a, Dictionary<string, object> m)
        {
            if (!Activo) return false;
            // A zero or stale handle is replaced by the first matching window found now; there is
            // no further retry.
            if (a == IntPtr.Zero || !IsWindow(a)) a = Ventana();
            if (a == IntPtr.Zero) return false;
            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
            // The unmanaged buffer only has to outlive the synchronous send, so finally frees it
            // once SendMessageTimeout returns.
            var p = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, p, bytes.Length);
                var datos = new COPYDATASTRUCT { dwData = Marca, cbData = bytes.Length, lpData = p };
                IntPtr resp;
                // 0x0002 is SMTO_ABORTIFHUNG and the wait is capped at 500 ms; a zero return from
                // a timeout or failure counts as not delivered.
                return SendMessageTimeout(a, Mensaje, yo, ref datos, 0x0002, 500, out resp) != IntPtr.Zero;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        public static List<IntPtr> Ventanas()
        {
            var lista = new List<IntPtr>();
            // The callback always returns true so all top-level windows are visited; invisible
            // ones are skipped before the class name and process are checked.
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h)) return true;
                var sb = new StringBuilder(64);
                GetClassName(h, sb, 64);
                if (sb.ToString() == "FLUTTER_RUNNER_WIN32_WINDOW" &&
                    EsDelPrograma(h, "cytavo_navegador.exe")) lista.Add(h);
                return true;
            }, IntPtr.Zero);
            return lista;
        }

        public static IntPtr Ventana()
        {
            var l = Ventanas();
            // Zero when no window matches, which Mandar treats as nothing to send to.
            return l.Count > 0 ? l[0] : IntPtr.Zero;
        }

        // Sube hasta la ventana de más arriba y mira de qué programa es.
        public static bool EsNavegador(IntPtr h)
        {
            IntPtr p;
            while (h != IntPtr.Zero && (p = GetParent(h)) != IntPtr.Zero) h = p;
            return EsDelPrograma(h, "cytavo_navegador.exe");
        }

        // Si el programa no recibe la orden, se abre con él cuando está activo e
        // instalado; si no, con el navegador predeterminado.
        public static void Abrir(IntPtr yo, string url)
        {
            // A failed or skipped send falls through to starting a process.
            if (Activo && Mandar(yo, IntPtr.Zero, new Dictionary<string, object>
                    { { "t", "abrir" }, { "url", url } })) return;
            try
            {
                // Double quotes are stripped so the url stays a single quoted argument for the
                // executable; otherwise the shell opens the url with its default handler. Start
                // failures are swallowed.
                if (Activo && Instalado)
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(ExeNavegador, "\"" + url.Replace("\"", "") + "\"") { UseShellExecute = false });
                else
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        public static void Buscar(IntPtr yo, string texto)
        {
            if (Activo && Mandar(yo, IntPtr.Zero, new Dictionary<string, object>
                    { { "t", "buscar" }, { "texto", texto } })) return;
            // The fallback is a search url with the text escaped by Uri.EscapeDataString, so "a b"
            // becomes a%20b.
            Abrir(yo, "https://www.google.com/search?q=" + Uri.EscapeDataString(texto));
        }

        // Compara el nombre del ejecutable del proceso dueño de la ventana.
        public static bool EsDelPrograma(IntPtr h, string exe)
        {
            try
            {
                uint pid;
                // A zero handle, an unknown window or pid 0 all answer false without opening a
                // process.
                if (h == IntPtr.Zero || GetWindowThreadProcessId(h, out pid) == 0 || pid == 0) return false;
                var proceso = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
                if (proceso == IntPtr.Zero) return false;
                try
                {
                    // n goes in as the buffer capacity and comes back as the written length; only
                    // the file name is compared, case-insensitively, so the install folder does
                    // not matter.
                    var ruta = new StringBuilder(1024);
                    int n = ruta.Capacity;
                    return QueryFullProcessImageName(proceso, 0, ruta, ref n)
                        && string.Equals(Path.GetFileName(ruta.ToString()), exe, StringComparison.OrdinalIgnoreCase);
                }
                finally { CloseHandle(proceso); }
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Plain mutable record of one download's id, name, status text, progress and related window,
    /// with no behaviour of its own.
    /// </summary>
    internal class DescargaNav
    {
        public string Id;
        public string Nombre;
        public string Estado;
        public double Avance;
        public IntPtr Ventana;
    }
}
