/*
 * Builds a short ranked list of local search results from typed text: an arithmetic result,
 * matching installed applications, matching files from the user's Windows Search index, and a
 * closing web-search entry. Preparar loads the application list once, on a background STA thread,
 * into a shared field. Buscar reads that field from a thread-pool work item and waits briefly for
 * it if it is not loaded yet. A turn counter lets a newer call make older in-flight queries stop
 * or skip their callback. Abrir acts on a chosen result according to its Tipo string, and Normal
 * gives the accent-free lowercase form used for name matching.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace CytaVo.Isla
{
    // Buscador local: aplicaciones instaladas + archivos del PC + cuentas.
    // - Aplicaciones instaladas: leídas desde el AppsFolder de Windows (la
    //   misma lista del menú Inicio, incluidas las apps Microsoft Store),
    //   cacheadas en memoria para que buscar sea instantáneo.
    // - Archivos: consulta DIRECTA al índice de búsqueda de Windows (Archivos
    //   y carpetas del usuario actual), ordenada por fecha de modificación.
    //   En máquinas con el índice apagado no salen archivos.
    // - Cuentas: si el texto parece una cuenta, da el resultado al instante.
    internal class Buscador
    {
        /// <summary>
        /// Stays null until the background load publishes a complete new list; readers take a local
        /// copy of the reference instead of re-reading the field.
        /// </summary>
        private List<KeyValuePair<string, string>> apps; // nombre visible + ruta AUMID
        /// <summary>
        /// Prevents a second load from starting while the first is still enumerating the shell
        /// folder.
        /// </summary>
        private bool cargando;
        /// <summary>
        /// Incremented once per Buscar call, so any query whose captured number no longer equals
        /// this value has been superseded.
        /// </summary>
        private int turno;

        // Lanza en segundo plano la lectura de apps (en apartamento STA).
        public void Preparar()
        {
            // Makes repeated calls cheap: the shell is enumerated at most once unless a load is
            // still running.
            if (apps != null || cargando) return;
            cargando = true;
            Thread t = new Thread(delegate()
            {
                List<KeyValuePair<string, string>> nuevo = new List<KeyValuePair<string, string>>();
                try
                {
                    // The Shell.Application COM object is late-bound through dynamic, so member
                    // names are only resolved at run time and failures land in the catch.
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                    dynamic carpeta = shell.NameSpace("shell:AppsFolder");
                    foreach (dynamic item in carpeta.Items())
                    {
                        string nombre = item.Name;
                        string ruta = item.Path;
                        if (string.IsNullOrEmpty(nombre) || string.IsNullOrEmpty(ruta)) continue;
                        string n = nombre.ToLowerInvariant();
                        if (n.Contains("uninstall") || n.Contains("desinstalar")) continue;
                        nuevo.Add(new KeyValuePair<string, string>(nombre, ruta));
                    }
                }
                catch (Exception) { }
                // Assigned even after an exception, so the field becomes non-null (possibly empty
                // or partial) and waiting searches stop polling.
                apps = nuevo;
                cargando = false;
            });
            // Shell COM objects are created on a single-threaded apartment, which thread-pool
            // threads are not.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        // listo recibe el resultado (en el hilo de fondo, no el de la IU).
        public void Buscar(string texto, Action<List<Resultado>> listo)
        {
            // Captures this call's turn before queueing, so the work item can compare it against
            // later calls.
            int mio = Interlocked.Increment(ref turno);
            texto = (texto ?? "").Trim();
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                List<Resultado> lista = new List<Resultado>();
                if (texto.Length > 0)
                {
                    Resultado cuenta = Calcular(texto);
                    if (cuenta != null) lista.Add(cuenta);

                    // espera la carga de apps por si la búsqueda llegó muy pronto
                    for (int i = 0; apps == null && i < 30; i++) Thread.Sleep(50);
                    // The poll above waits at most 30 × 50 ms = 1.5 s; if another search started
                    // meanwhile, this one ends without calling back.
                    if (mio != turno) return;

                    lista.AddRange(Apps(texto, 4));
                    if (mio != turno) return;

                    // File lookup needs at least two characters. The limit reserves one slot for
                    // the web entry so the list stays at seven or fewer: a calculation plus 4 apps
                    // gives 7 − 5 − 1 = 1 file.
                    if (texto.Length >= 2)
                        lista.AddRange(Archivos(texto, 7 - lista.Count - 1));

                    // Added whenever the text is non-empty, always as the last item; Ruta carries
                    // the raw text for Abrir.
                    Resultado web = new Resultado();
                    web.Nombre = "Buscar «" + texto + "» en internet";
                    web.Detalle = "Google";
                    web.Ruta = texto;
                    web.Tipo = "web";
                    lista.Add(web);
                }
                // Empty text still reaches listo, but as an empty list, and only if no newer
                // search has started.
                if (mio == turno) listo(lista);
            });
        }

        private List<Resultado> Apps(string texto, int max)
        {
            List<Resultado> res = new List<Resultado>();
            List<KeyValuePair<string, string>> todas = apps;
            if (todas == null) return res;

            string clave = Normal(texto);
            List<KeyValuePair<int, KeyValuePair<string, string>>> can = new List<KeyValuePair<int, KeyValuePair<string, string>>>();
            foreach (KeyValuePair<string, string> a in todas)
            {
                string n = Normal(a.Key);
                // A prefix match scores 3, a match at the start of a later word scores 2, and any
                // other substring scores 1. Subtracting the length ranks shorter names first
                // within a tier: for "word", "word" gets 2996, "wordpad" 2993, and "microsoft
                // word" 1986.
                int punt = n.StartsWith(clave) ? 3 : n.Contains(" " + clave) ? 2 : n.Contains(clave) ? 1 : 0;
                if (punt > 0)
                    can.Add(new KeyValuePair<int, KeyValuePair<string, string>>(punt * 1000 - n.Length, a));
            }
            // Sorts in descending order, so the highest combined score comes first.
            can.Sort(delegate(KeyValuePair<int, KeyValuePair<string, string>> x, KeyValuePair<int, KeyValuePair<string, string>> y)
            {
                return y.Key.CompareTo(x.Key);
            });

            HashSet<string> vistos = new HashSet<string>();
            foreach (KeyValuePair<int, KeyValuePair<string, string>> c in can)
            {
                if (res.Count >= max) break;
                // Skips repeated display names, so only the best-scored entry of each name is
                // kept.
                if (!vistos.Add(c.Value.Key)) continue;
                Resultado r = new Resultado();
                r.Nombre = c.Value.Key;
                r.Detalle = "Aplicación";
                // The AppsFolder prefix lets Abrir launch it through explorer and Iconos parse it
                // as a shell item.
                r.Ruta = "shell:AppsFolder\\" + c.Value.Value;
                r.Tipo = "app";
                res.Add(r);
            }
            return res;
        }

        private static List<Resultado> Archivos(string texto, int max)
        {
            List<Resultado> res = new List<Resultado>();
            // A non-positive limit skips opening the index connection altogether.
            if (max <= 0) return res;
            try
            {
                // Limits the search to the user profile, written as a forward-slash file: scope
                // with single quotes doubled for the SQL literal.
                string scope = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    .Replace('\\', '/').Replace("'", "''");
                // For example, "a_b" becomes "a[_]b", so the underscore matches only itself inside
                // LIKE.
                string filtro = texto.Replace("'", "''").Replace("%", "").Replace("[", "")
                    .Replace("_", "[_]"); // comodines de LIKE
                // TOP uses the computed limit, and results come newest-modified first.
                string sql = "SELECT TOP " + max +
                    " System.ItemPathDisplay, System.ItemNameDisplay, System.ItemFolderPathDisplay" +
                    " FROM SystemIndex WHERE SCOPE='file:" + scope +
                    "' AND System.ItemNameDisplay LIKE '%" + filtro + "%' ORDER BY System.DateModified DESC";
                // Windows Search OLE DB provider; if the index service is off, opening throws and
                // the catch returns no files.
                using (OleDbConnection con = new OleDbConnection("Provider=Search.CollatorDSO;Extended Properties='Application=Windows';"))
                {
                    con.Open();
                    using (OleDbCommand cmd = new OleDbCommand(sql, con))
                    using (OleDbDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            string ruta = Convert.ToString(rd[0]);
                            string nombre = Convert.ToString(rd[1]);
                            string carpeta = Convert.ToString(rd[2]);
                            // Rows without a path are skipped because Abrir would have nothing to
                            // launch.
                            if (ruta.Length == 0) continue;
                            Resultado r = new Resultado();
                            r.Nombre = nombre;
                            r.Detalle = Corta(carpeta);
                            r.Ruta = ruta;
                            r.Tipo = "archivo";
                            res.Add(r);
                        }
                    }
                }
            }
            catch (Exception) { /* índice apagado o no disponible: sin archivos */ }
            return res;
        }

        private static string Corta(string carpeta)
        {
            // Shortens the folder for display: a folder under the profile such as
            // "<profile>\Documentos" becomes "~\Documentos".
            string casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (carpeta.StartsWith(casa, StringComparison.OrdinalIgnoreCase))
                carpeta = "~" + carpeta.Substring(casa.Length);
            return carpeta;
        }

        private static Resultado Calcular(string texto)
        {
            // solo si parece una cuenta: dígitos y operador
            string expr = texto.Replace(" ", "").Replace("x", "*").Replace("×", "*").Replace("÷", "/").Replace(",", ".");
            // After spaces are removed and symbols mapped, "1+2" is the shortest possible
            // calculation.
            if (expr.Length < 3) return null;
            bool tieneOp = false;
            foreach (char c in expr)
            {
                // Only operators, digits, dots, parentheses and percent are allowed; any other
                // character, including a letter, means the text is not a calculation.
                if ("+-*/".IndexOf(c) >= 0) tieneOp = true;
                else if (!(char.IsDigit(c) || c == '.' || c == '(' || c == ')' || c == '%')) return null;
            }
            // A bare number such as "12.5" has no operator and is left to the other searches.
            if (!tieneOp) return null;
            try
            {
                // Percent becomes a division: "50%*8" turns into "50/100*8", which evaluates to 4.
                expr = expr.Replace("%", "/100");
                DataTable dt = new DataTable();
                // DataTable.Compute evaluates the expression; syntax errors and division by zero
                // end in the catch.
                double val = Convert.ToDouble(dt.Compute(expr, ""), System.Globalization.CultureInfo.InvariantCulture);
                if (double.IsNaN(val) || double.IsInfinity(val)) return null;
                // Rounds to eight decimals and formats with es-BO separators; Ruta keeps this same
                // text, which Abrir copies to the clipboard.
                string s = Math.Round(val, 8).ToString("#,##0.########", new CultureInfo("es-BO"));
                Resultado r = new Resultado();
                r.Nombre = "= " + s;
                r.Detalle = "Cuenta · Enter para copiar";
                r.Ruta = s;
                r.Tipo = "cuenta";
                return r;
            }
            catch (Exception) { return null; }
        }

        // ---- acciones

        public static void Abrir(Resultado r)
        {
            try
            {
                // Dispatches on Tipo: web goes to Puente.Buscar, cuenta copies to the clipboard,
                // app opens through explorer, and anything else is shell-executed by path.
                if (r.Tipo == "web") Puente.Buscar(Puente.Isla, r.Ruta);
                else if (r.Tipo == "cuenta") System.Windows.Clipboard.SetText(r.Ruta);
                else if (r.Tipo == "app") Process.Start("explorer.exe", r.Ruta);
                else Process.Start(new ProcessStartInfo(r.Ruta) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        // sin acentos y en minúsculas, para comparar
        public static string Normal(string s)
        {
            // FormD splits an accented letter into its base letter plus a combining mark, and the
            // loop below drops those marks, so "Cámara" becomes "camara".
            string d = s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (char c in d)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    b.Append(c);
            return b.ToString();
        }
    }
}
