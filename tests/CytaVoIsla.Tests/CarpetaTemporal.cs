using System;
using System.IO;
using Xunit;

// Las pruebas cambian variables de entorno del proceso y el registro: una detrás de otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CytaVoIsla.Tests
{
    /// <summary>
    /// Lleva XDG_CONFIG_HOME y XDG_DATA_HOME (ApplicationData y LocalApplicationData en Mono) a una
    /// carpeta temporal nueva, y al terminar los deja como estaban y la borra.
    /// </summary>
    sealed class CarpetaTemporal : IDisposable
    {
        public readonly string Ruta = Path.Combine(Path.GetTempPath(), "cytavo-pruebas-" + Guid.NewGuid().ToString("N"));
        readonly string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string datos = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public CarpetaTemporal()
        {
            Directory.CreateDirectory(Ruta);
            Apuntar(Ruta);
        }

        /// <summary>Lleva las dos variables a otra carpeta, dentro de la temporal.</summary>
        public void Apuntar(string carpeta)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(carpeta, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(carpeta, "datos"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", datos);
            try { Directory.Delete(Ruta, true); } catch (Exception) { }
        }
    }
}
