using Microsoft.Win32;

namespace CytaVo.Isla
{
    /// <summary>
    /// Iniciar con Windows: el valor «CytaVo Isla» en Run, el mismo que escribe el instalador.
    /// </summary>
    internal static class Instalador
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run", Nombre = "CytaVo Isla";

        public static bool ArrancaConWindows
        {
            get { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Run)) return k != null && k.GetValue(Nombre) != null; }
        }

        /// <summary>Escribe la ruta entre comillas de este DortaLia.exe, o quita el valor.</summary>
        public static void PonerArranque(bool si)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run))
            {
                if (si) k.SetValue(Nombre, "\"" + typeof(Instalador).Assembly.Location + "\"");
                else k.DeleteValue(Nombre, false);
            }
        }
    }
}
