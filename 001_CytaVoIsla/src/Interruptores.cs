using System;
using Microsoft.Win32;

namespace CytaVo.Isla
{
    /// <summary>
    /// Interruptores de la isla: cada parte esta encendida salvo que se apague.
    /// </summary>
    internal static class Interruptores
    {
        public static bool Activo(string clave)
        {
            // Unset reads as on; only the exact value "no" turns a part off.
            return Ajustes.Leer(clave) != "no";
        }

        public static void Poner(string clave, bool si)
        {
            // On is stored as empty, so on and never set look the same.
            Ajustes.Poner(clave, si ? "" : "no");
        }

        /// <summary>
        /// No molestar. Se guarda en el aparato para que el ordenador se acuerde.
        /// </summary>
        public static bool NoMolestar
        {
            // The opposite default: off unless the value is exactly "si".
            get { return Ajustes.Leer("nomolestar") == "si"; }
            set { Ajustes.Poner("nomolestar", value ? "si" : ""); }
        }
    }

    /// <summary>
    /// Quien esta usando ahora mismo la camara o el microfono, segun lo que
    /// Windows anota en el registro sobre los permisos de las aplicaciones.
    /// </summary>
    internal static class Privacidad
    {
        /// <summary>El nombre de una aplicacion, o null si nadie usa la capacidad.</summary>
        public static string EnUso(string capacidad)
        {
            try
            {
                // capacidad names a subkey of ConsentStore for the current user.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + capacidad))
                {
                    if (k == null) return null;
                    // Store apps are checked first, and desktop programs under NonPackaged second.
                    string q = Revisar(k, false);
                    if (q != null) return q;
                    using (RegistryKey un = k.OpenSubKey("NonPackaged"))
                        if (un != null) return Revisar(un, true);
                }
            }
            catch (Exception) { }
            // Any registry error is treated as nobody using it.
            return null;
        }

        /// <summary>Comienzo sin final es «esta abierta ahora».</summary>
        private static string Revisar(RegistryKey k, bool sueltos)
        {
            foreach (string nombre in k.GetSubKeyNames())
            {
                // NonPackaged only holds other entries, and it is read separately.
                if (nombre == "NonPackaged") continue;
                using (RegistryKey a = k.OpenSubKey(nombre))
                {
                    if (a == null) continue;
                    object ini = a.GetValue("LastUsedTimeStart");
                    object fin = a.GetValue("LastUsedTimeStop");
                    if (ini == null || fin == null) continue;
                    // In use means a start time is recorded and no stop time yet.
                    if (Convert.ToInt64(fin) != 0L || Convert.ToInt64(ini) == 0L) continue;
                    // Desktop names keep the text after the last '#'. Store names keep the text
                    // before the first '_' and then after the last '.', so "Abc.Def_xyz" gives
                    // "Def".
                    string q = sueltos ? nombre.Substring(nombre.LastIndexOf('#') + 1)
                                       : nombre.Split('_')[0];
                    if (q.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) q = q.Substring(0, q.Length - 4);
                    int p = q.LastIndexOf('.');
                    if (!sueltos && p > 0) q = q.Substring(p + 1);
                    // The strip's own process is skipped so it never reports itself.
                    if (q.IndexOf("CytaVo", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    return Bonito(q);
                }
            }
            return null;
        }

        private static string Bonito(string n)
        {
            string m = n.ToLowerInvariant();
            if (m.Contains("zoom")) return "Zoom";
            if (m.Contains("teams")) return "Teams";
            if (m.Contains("chrome")) return "Chrome";
            if (m.Contains("msedge")) return "Edge";
            if (m.Contains("firefox")) return "Firefox";
            if (m.Contains("discord")) return "Discord";
            if (m.Contains("whatsapp")) return "WhatsApp";
            if (m.Contains("windowscamera") || m == "camera") return "Cámara";
            return n.Length > 0 ? char.ToUpper(n[0]) + n.Substring(1) : n;
        }
    }

    /// <summary>Lo que llevas copiado.</summary>
    internal class Recorte
    {
        public string Texto;
        public DateTime Hora;
        // Puede llevar una contraseña o un codigo.
        public bool Sensible;

        /// <summary>
        /// Una sola palabra, larga, con mayusculas, minusculas, numeros o signos.
        /// </summary>
        public static bool PareceSecreto(string t)
        {
            t = t.Trim();
            // Fewer than 4 or more than 200 characters is never flagged.
            if (t.Length < 4 || t.Length > 200) return false;
            foreach (char c in t) if (char.IsWhiteSpace(c)) return false;

            bool soloNumeros = true, minus = false, mayus = false, numero = false, otro = false;
            foreach (char c in t)
            {
                if (char.IsDigit(c)) numero = true; else soloNumeros = false;
                if (char.IsLower(c)) minus = true;
                else if (char.IsUpper(c)) mayus = true;
                else if (!char.IsDigit(c)) otro = true; // signos, símbolos, letras sin caja…
            }

            // Un código para confirmar: seis dígitos.
            if (soloNumeros) return t.Length == 6;

            // Una web, una ruta o un correo no son secretos aunque lleven puntos o barras.
            string m = t.ToLowerInvariant();
            if (m.StartsWith("http") || m.StartsWith("www.") || t.Contains("\\"))
                return false;
            // An e-mail address with no digits is let through.
            if (t.Contains("@") && t.Contains(".") && !numero) return false;

            // "Passw0rd" has lower case, upper case and a digit, 3 groups at 8 characters, so it
            // is flagged. "hola-mundo" has only 2 groups.
            int grupos = (minus ? 1 : 0) + (mayus ? 1 : 0) + (numero ? 1 : 0) + (otro ? 1 : 0);

            // Una contraseña de las de verdad, aunque sea larga, lleva numeros o
            // signos o mayusculas; una frase corriente solo tiene letras de un lado.
            if (t.Length >= 8 && grupos >= 3) return true;

            // Una clave de las generadas (un token): larga, con letras y numeros, sin barras.
            if (t.Length >= 20 && (minus || mayus) && numero && !t.Contains("/"))
                return true;

            return false;
        }
    }
}
