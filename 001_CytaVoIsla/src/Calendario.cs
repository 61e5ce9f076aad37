using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CytaVo.Isla
{
    /// <summary>Un evento de la agenda, con horas locales.</summary>
    internal class Evento
    {
        public string Titulo = "";
        public DateTime Inicio, Fin;
        public bool TodoElDia;
        // Nunca null: el aviso de 5 minutos mira su largo.
        public string Enlace = "";
        // Hecho en esta PC (se puede quitar); Id solo lo tienen estos.
        public bool Local;
        public string Id;
    }

    /// <summary>
    /// La agenda: los eventos hechos en esta PC (agenda.txt) y los de Google Calendar,
    /// leídos de su dirección secreta en formato iCal.
    /// </summary>
    internal class Calendario
    {
        // Todos juntos, por hora. La pantalla la recorre mientras un hilo la renueva:
        // siempre se cambia por una lista nueva, nunca se toca por dentro.
        public List<Evento> Eventos = new List<Evento>();
        public string Error = "";
        public event Action Cambio;

        private readonly object candado = new object();
        private readonly List<Evento> locales = new List<Evento>();
        private List<Evento> remotos = new List<Evento>();
        private DateTime ultima = DateTime.MinValue;
        private bool trabajando;

        private const string Formato = "yyyy-MM-dd HH:mm";
        private static string Archivo { get { return Path.Combine(Ajustes.Carpeta, "agenda.txt"); } }

        public Calendario()
        {
            // Una línea por evento: id, inicio, todo el día (1/0), enlace y título, separados por tabuladores.
            if (File.Exists(Archivo))
                foreach (string linea in File.ReadAllLines(Archivo, Encoding.UTF8))
                {
                    string[] p = linea.Split(new[] { '\t' }, 5);
                    DateTime inicio;
                    if (p.Length == 5 && DateTime.TryParseExact(p[1], Formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out inicio))
                        locales.Add(Nuevo(p[0], p[4], inicio, p[2] == "1", p[3]));
                }
            Juntar();
        }

        /// <summary>Hay un calendario de Google puesto en Ajustes.</summary>
        public bool Conectado { get { return Ajustes.Leer("calendario").Length > 0; } }

        public bool HayAgenda { get { return Conectado || locales.Count > 0; } }

        /// <summary>Se llama cada segundo: solo trabaja si se pide o si ya pasaron 15 minutos.</summary>
        public void Revisar(bool forzar)
        {
            if (trabajando || (!forzar && (DateTime.UtcNow - ultima).TotalMinutes < 15)) return;
            string enlace = Ajustes.Leer("calendario");
            if (enlace.Length == 0) return;
            trabajando = true;
            ultima = DateTime.UtcNow;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    List<Evento> leidos = Leer(Clima.Bajar(enlace));
                    lock (candado)
                    {
                        // Si mientras tanto se quitó el calendario, lo leído ya no vale.
                        if (Ajustes.Leer("calendario") == enlace) { remotos = leidos; Error = ""; Juntar(); }
                    }
                }
                // Se quedan los últimos eventos que sí se leyeron.
                catch (Exception) { Error = "No se pudo leer tu Google Calendar. Revisa tu conexión o el enlace."; }
                trabajando = false;
                Cambio?.Invoke();
            });
        }

        /// <summary>Un evento de una hora (o de todo el día), guardado al momento en agenda.txt.</summary>
        public void AgregarLocal(string titulo, DateTime inicio, bool todoElDia, string enlace)
        {
            lock (candado)
            {
                locales.Add(Nuevo(Guid.NewGuid().ToString("N"), titulo, todoElDia ? inicio.Date : inicio, todoElDia, enlace ?? ""));
                GuardarLocales();
                Juntar();
            }
            Cambio?.Invoke();
        }

        public void QuitarLocal(string id)
        {
            lock (candado)
            {
                locales.RemoveAll(e => e.Id == id);
                GuardarLocales();
                Juntar();
            }
            Cambio?.Invoke();
        }

        /// <summary>Olvida los eventos de Google y su error; el ajuste lo borra quien llama.</summary>
        public void Desconectar()
        {
            lock (candado) { remotos = new List<Evento>(); Error = ""; Juntar(); }
            Cambio?.Invoke();
        }

        /// <summary>Una dirección http o https que termina en .ics.</summary>
        public static bool EnlaceValido(string texto)
        {
            Uri u;
            return Uri.TryCreate(texto, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                && u.AbsolutePath.EndsWith(".ics", StringComparison.OrdinalIgnoreCase);
        }

        public static void Guardar(string enlace)
        {
            Ajustes.Poner("calendario", enlace);
        }

        private static Evento Nuevo(string id, string titulo, DateTime inicio, bool todoElDia, string enlace)
        {
            return new Evento { Id = id, Titulo = titulo, Inicio = inicio, Fin = todoElDia ? inicio.AddDays(1) : inicio.AddHours(1),
                TodoElDia = todoElDia, Enlace = enlace, Local = true };
        }

        private void GuardarLocales()
        {
            Directory.CreateDirectory(Ajustes.Carpeta);
            File.WriteAllLines(Archivo, locales.Select(e => e.Id + "\t" + e.Inicio.ToString(Formato, CultureInfo.InvariantCulture) + "\t"
                + (e.TodoElDia ? "1" : "0") + "\t" + e.Enlace + "\t" + e.Titulo), new UTF8Encoding(false));
        }

        // Bajo el candado: una lista nueva con lo de esta semana en adelante, por hora de inicio.
        private void Juntar()
        {
            DateTime lunes = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            Eventos = locales.Concat(remotos).Where(e => e.Fin > lunes).OrderBy(e => e.Inicio).ToList();
        }

        /// <summary>
        /// Los VEVENT de un iCal (RFC 5545), solo lo que muestra la agenda. Las repeticiones no se expanden.
        /// </summary>
        internal static List<Evento> Leer(string ics)
        {
            var lista = new List<Evento>();
            Evento e = null;
            int anidado = 0;
            string lugar = "";
            // Una línea que empieza con espacio o tabulador sigue a la anterior.
            foreach (string linea in Regex.Replace(ics, @"\r?\n[ \t]", "").Split('\n'))
            {
                // Nombre, parámetros (que pueden llevar «:» entre comillas) y valor.
                Match m = Regex.Match(linea.TrimEnd('\r'), "^([^;:]+)(?:;(?:[^:\"]|\"[^\"]*\")*)?:(.*)$");
                if (!m.Success) continue;
                string nombre = m.Groups[1].Value.ToUpperInvariant(), valor = m.Groups[2].Value;
                if (nombre == "BEGIN" && valor == "VEVENT") { e = new Evento(); lugar = ""; anidado = 0; }
                else if (e == null) continue;
                // Un VALARM trae su propia DESCRIPTION: lo de adentro no es del evento.
                else if (nombre == "BEGIN") anidado++;
                else if (nombre == "END" && anidado > 0) anidado--;
                else if (nombre == "END")
                {
                    if (e.Fin == DateTime.MinValue) e.Fin = e.TodoElDia ? e.Inicio.AddDays(1) : e.Inicio;
                    // Sin URL, el enlace de la videollamada que venga en el lugar o la descripción
                    // (sin el punto o la coma que lo siga en el texto).
                    if (e.Enlace.Length == 0) e.Enlace = Regex.Match(lugar, "https?://[^\\s\"<>]*[^\\s\"<>.,;:!?)]").Value;
                    lista.Add(e);
                    e = null;
                }
                else if (anidado > 0) continue;
                else if (nombre == "SUMMARY") e.Titulo = Desescapar(valor);
                else if (nombre == "DTSTART") e.Inicio = Fecha(valor, out e.TodoElDia);
                else if (nombre == "DTEND") { bool dia; e.Fin = Fecha(valor, out dia); }
                else if (nombre == "URL") e.Enlace = valor;
                else if (nombre == "LOCATION") lugar = Desescapar(valor) + "\n" + lugar;
                else if (nombre == "DESCRIPTION") lugar = lugar + "\n" + Desescapar(valor);
            }
            return lista;
        }

        private static string Desescapar(string texto)
        {
            return Regex.Replace(texto, @"\\([\\;,nN])", m => m.Groups[1].Value.ToLowerInvariant() == "n" ? "\n" : m.Groups[1].Value);
        }

        // 20240315 es un día entero; 20240315T143000Z es UTC; sin Z (o con TZID) se toma como hora local.
        private static DateTime Fecha(string valor, out bool dia)
        {
            dia = valor.Length == 8;
            if (dia) return DateTime.ParseExact(valor, "yyyyMMdd", CultureInfo.InvariantCulture);
            DateTime t = DateTime.ParseExact(valor.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            return valor.EndsWith("Z") ? DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime() : t;
        }
    }
}
