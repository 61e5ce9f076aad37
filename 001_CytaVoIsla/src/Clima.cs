using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CytaVo.Isla
{
    /// <summary>
    /// El tiempo de la ciudad para la isla. Open-Meteo no quiere clave ni cobra
    /// nada: se le pide el numero y te contesta en JSON.
    ///
    /// Como todo lo demas de la isla, es un extra: si no hay internet o no
    /// quieres, no se muestra y ya.
    /// </summary>
    internal class Clima
    {
        // Lo ultimo que se consulto, en grados centigrados.
        public bool Hay;
        public double Temp, Max, Min;
        public bool Dia = true;
        public int Codigo;
        public string Lugar = "";

        // Cuando se pregunto por ultima vez.
        private DateTime ultima = DateTime.MinValue;
        /// <summary>
        /// Blocks overlapping requests. It is cleared on every way out of the worker.
        /// </summary>
        private bool trabajando;

        public event Action Cambio;

        /// <summary>La ciudad que se ha elegido, como «La Paz, Bolivia»; sin elegir, La Paz.</summary>
        public static string Ciudad
        {
            get { string v = Ajustes.Leer("clima-ciudad"); return v.Length > 0 ? v : "La Paz, Bolivia"; }
        }

        /// <summary>Mira el clima si toca o si se le pide. No se queda guardado si no hay red.</summary>
        public void Revisar(bool forzar)
        {
            if (!Interruptores.Activo("clima") || trabajando) return;
            // ultima is set before the request, so a failed request also waits 30 minutes unless
            // forced.
            if (!forzar && (DateTime.UtcNow - ultima).TotalMinutes < 30) return; // como mucho, una vez por media hora
            trabajando = true;
            ultima = DateTime.UtcNow;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // El servidor de Open-Meteo no acepta cifradores viejos: pedir TLS 1.2 de serie.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    JavaScriptSerializer js = new JavaScriptSerializer();

                    string lat = Ajustes.Leer("clima-lat"), lon = Ajustes.Leer("clima-lon");
                    // Coordinates are cached. The place is looked up again only the first time or
                    // when forced.
                    if (lat.Length == 0 || forzar)
                    {
                        // Los buscadores de ciudades son majaderos: hay una decena de «El Alto»
                        // y algunos sin tildes. La ciudad se escribe «Ciudad, País» y se busca
                        // limpiando tildes y mayusculas; entre varias, manda el país.
                        string q = Ciudad.Split(',')[0].Trim();
                        Dictionary<string, object> r = js.Deserialize<Dictionary<string, object>>(
                            Bajar("https://geocoding-api.open-meteo.com/v1/search?count=5&language=es&name=" + Uri.EscapeDataString(q)));
                        ArrayList res = r.ContainsKey("results") ? r["results"] as ArrayList : null;
                        if (res == null || res.Count == 0)
                        {
                            Lugar = "No encontré «" + Ciudad + "»";
                            Hay = false;
                            Avisar();
                            trabajando = false;
                            return;
                        }

                        // With no country match, or no country given, the first result is used.
                        Dictionary<string, object> lugar = (Dictionary<string, object>)res[0];
                        string pais = Ciudad.Contains(",")
                            ? Buscador.Normal(Ciudad.Substring(Ciudad.IndexOf(',') + 1).Trim()) : "";
                        foreach (Dictionary<string, object> c in res)
                        {
                            if (pais.Length > 0 && c.ContainsKey("country")
                                && Buscador.Normal(Convert.ToString(c["country"])).StartsWith(pais))
                            { lugar = c; break; }
                        }

                        // Invariant culture gives a '.' decimal point. A Spanish ',' would split
                        // the URL values.
                        lat = Convert.ToDouble(lugar["latitude"]).ToString(CultureInfo.InvariantCulture);
                        lon = Convert.ToDouble(lugar["longitude"]).ToString(CultureInfo.InvariantCulture);
                        Ajustes.Poner("clima-lat", lat);
                        Ajustes.Poner("clima-lon", lon);
                        Ajustes.Poner("clima-lugar", Convert.ToString(lugar["name"])
                            + (lugar.ContainsKey("country") ? ", " + lugar["country"] : ""));
                    }

                    // timezone=auto makes max and min belong to that place's local day.
                    // forecast_days=1 leaves one element, read at index 0.
                    Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(
                        Bajar("https://api.open-meteo.com/v1/forecast?latitude=" + lat + "&longitude=" + lon
                            + "&current=temperature_2m,weather_code,is_day"
                            + "&daily=temperature_2m_max,temperature_2m_min&timezone=auto&forecast_days=1"));
                    Dictionary<string, object> actual = (Dictionary<string, object>)d["current"];
                    Dictionary<string, object> dia = (Dictionary<string, object>)d["daily"];
                    Temp = Convert.ToDouble(actual["temperature_2m"]);
                    Codigo = Convert.ToInt32(actual["weather_code"]);
                    Dia = Convert.ToInt32(actual["is_day"]) == 1;
                    Max = Convert.ToDouble(((ArrayList)dia["temperature_2m_max"])[0]);
                    Min = Convert.ToDouble(((ArrayList)dia["temperature_2m_min"])[0]);
                    Lugar = Ajustes.Leer("clima-lugar");
                    Hay = true;
                }
                catch (Exception) { Hay = false; } // sin internet o la ciudad no existe: calla
                trabajando = false;
                // Cambio is raised on a pool thread, not the UI thread.
                Avisar();
            });
        }

        private void Avisar()
        {
            Action m = Cambio;
            if (m != null) m();
        }

        /// <summary>El tiempo en corto del codigo del WMO (WW), en español.</summary>
        public string Descripcion
        {
            get
            {
                int c = Codigo;
                if (c == 0) return Dia ? "Despejado" : "Noche despejada";
                // Codes 1 and 2. Values in the gaps between ranges get "—".
                if (c <= 2) return "Parcialmente nublado";
                if (c == 3) return "Nublado";
                if (c == 45 || c == 48) return "Neblina";
                if (c >= 51 && c <= 57) return "Llovizna";
                if (c >= 61 && c <= 67) return "Lluvia";
                if (c >= 71 && c <= 77) return "Nieve";
                if (c >= 80 && c <= 82) return "Chubascos";
                if (c >= 85 && c <= 86) return "Nevadas";
                if (c >= 95) return "Tormenta";
                return "—";
            }
        }

        /// <summary>
        /// El dibujo del tiempo para la isla, en un espacio de 0,0 a 24,24
        /// (si no sabe qué hace, una nube); el trazo se pone en su sitio donde se usa.
        /// </summary>
        public string Icono
        {
            get
            {
                int c = Codigo;
                if (c == 0)
                    return Dia
                        ? "M12,7 A5,5 0 1 1 11.99,7 Z M12,1.5 V3.5 M12,20.5 V22.5 M1.5,12 H3.5 M20.5,12 H22.5 " +
                          "M4.6,4.6 L6,6 M18,18 L19.4,19.4 M4.6,19.4 L6,18 M18,6 L19.4,4.6"
                        : "M20,14.5 A8.5,8.5 0 1 1 9.5,4 A7,7 0 0 0 20,14.5 Z";
                if (c <= 2) // alguna nubecita
                    return "M8.5,3 V4.5 M3,8.5 H4.5 M4.6,4.6 L5.7,5.7 M12.4,4.6 L11.3,5.7 " +
                        "M5.6,10.5 A3.5,3.5 0 1 1 11.8,7.6 M8.5,20 H18 A3.6,3.6 0 0 0 18,12.8 A5,5 0 0 0 8.6,12.4 A3.8,3.8 0 0 0 8.5,20 Z";
                if (c == 45 || c == 48) // niebla
                    return "M4,9 H20 M2.5,13 H21.5 M4,17 H20";
                if ((c >= 51 && c <= 67) || (c >= 80 && c <= 82)) // lluvia o chubascos
                    return "M7,14.5 H17.5 A4,4 0 0 0 17.5,6.5 A5.5,5.5 0 0 0 7,6 A4.3,4.3 0 0 0 7,14.5 Z M8,17.5 L7,20.5 M12,17.5 L11,20.5 M16,17.5 L15,20.5";
                // 80–82 are already caught above as rain, so here only snow codes remain,
                // including 85–86.
                if (c >= 71 && c <= 86) // nieve
                    return "M7,14.5 H17.5 A4,4 0 0 0 17.5,6.5 A5.5,5.5 0 0 0 7,6 A4.3,4.3 0 0 0 7,14.5 Z M8,18.5 H8.1 M12,20 H12.1 M16,18.5 H16.1";
                if (c >= 95) // tormenta
                    return "M7,14.5 H17.5 A4,4 0 0 0 17.5,6.5 A5.5,5.5 0 0 0 7,6 A4.3,4.3 0 0 0 7,14.5 Z M12.5,15 L10.5,18.5 H13.5 L11.5,22";
                // Every code not matched above gets the cloud.
                return "M7,18.5 H17.5 A4,4 0 0 0 17.5,10.5 A5.5,5.5 0 0 0 7,10 A4.3,4.3 0 0 0 7,18.5 Z"; // nublado
            }
        }

        public static string Bajar(string url)
        {
            using (WebClient w = new WebClient { Encoding = Encoding.UTF8 })
            {
                w.Headers[HttpRequestHeader.UserAgent] = "CytaVo-Isla/1.1";
                return w.DownloadString(url);
            }
        }
    }
}
