using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CytaVo.Isla
{
    /// <summary>
    /// Los ajustes de la isla, en ajustes.txt dentro de Carpeta: una «clave=valor» por línea.
    /// Los usan el hilo de la pantalla, el del correo y el del clima, así que todo pasa bajo un candado.
    /// </summary>
    internal static class Ajustes
    {
        static readonly object candado = new object();
        static readonly Dictionary<string, string> valores = new Dictionary<string, string>();
        // El archivo del que salen los valores: si la carpeta cambia, se vuelve a leer.
        static string leido;

        /// <summary>%APPDATA%\CytaVo\Isla</summary>
        public static string Carpeta
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CytaVo", "Isla"); }
        }

        /// <summary>Lo guardado, o "" si no hay nada.</summary>
        public static string Leer(string clave)
        {
            lock (candado)
            {
                Cargar();
                string v;
                return valores.TryGetValue(clave, out v) ? v : "";
            }
        }

        /// <summary>Guarda al momento; "" quita la clave.</summary>
        public static void Poner(string clave, string valor)
        {
            lock (candado)
            {
                Cargar();
                if (string.IsNullOrEmpty(valor)) valores.Remove(clave); else valores[clave] = valor;
                var sb = new StringBuilder();
                foreach (var kv in valores) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                Directory.CreateDirectory(Path.GetDirectoryName(leido));
                File.WriteAllText(leido, sb.ToString(), new UTF8Encoding(false));
            }
        }

        static void Cargar()
        {
            string archivo = Path.Combine(Carpeta, "ajustes.txt");
            if (archivo == leido) return;
            valores.Clear();
            leido = archivo;
            if (!File.Exists(archivo)) return;
            foreach (string linea in File.ReadAllLines(archivo, Encoding.UTF8))
            {
                int i = linea.IndexOf('=');
                if (i > 0) valores[linea.Substring(0, i)] = linea.Substring(i + 1);
            }
        }
    }

    /// <summary>
    /// Lo que se toca y las secciones que se abren, anotado en cytavo-isla-diag.log solo con CYTAVO_ISLA_DIAG=1.
    /// </summary>
    internal static class Diagnostico
    {
        static readonly bool activo = Environment.GetEnvironmentVariable("CYTAVO_ISLA_DIAG") == "1";

        public static void Anotar(string texto)
        {
            if (!activo) return;
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "cytavo-isla-diag.log"), DateTime.Now.ToString("HH:mm:ss") + " " + texto + Environment.NewLine); } catch { }
        }
    }
}
