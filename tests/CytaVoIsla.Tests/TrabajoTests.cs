using System;
using System.IO;
using CytaVo.Isla;
using CytaVo.IslaInstalador;
using Microsoft.Win32;
using Xunit;

namespace CytaVoIsla.Tests
{
    /// <summary>
    /// El trabajo del instalador en carpetas temporales. Instalar escribe el valor Run y la entrada
    /// de desinstalación de verdad (en Mono, ~/.mono/registry): cada prueba los borra al final.
    /// </summary>
    public class TrabajoTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Entrada = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CytaVoIsla";
        static readonly Action<string, double> Nada = (t, f) => { };

        static string Carpeta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CytaVo", "Isla");

        static void Limpiar()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Run, true)) k?.DeleteValue("CytaVo Isla", false);
            Registry.CurrentUser.DeleteSubKeyTree(Entrada, false);
        }

        [Fact]
        public void InstalarCopiaLaIslaYPoneElArranqueSoloSiSePide()
        {
            using (new CarpetaTemporal())
                try
                {
                    // El acceso y la isla abierta al final no existen en Linux: no deben hacerlo fallar.
                    Trabajo.Instalar(true, true, Nada);
                    Assert.True(File.Exists(Path.Combine(Carpeta, "DortaLia.exe")));
                    Assert.True(File.Exists(Path.Combine(Carpeta, "DortaLiaSetup.exe")));
                    Assert.True(Trabajo.Instalada);
                    Assert.Equal("1.5", Trabajo.VersionInstalada.ToString(2));
                    Assert.False(Trabajo.HayMasNueva);
                    // El mismo valor Run que lee la isla en Ajustes.
                    Assert.True(Trabajo.IniciaConWindows);
                    Assert.True(Instalador.ArrancaConWindows);
                    using (var k = Registry.CurrentUser.OpenSubKey(Entrada))
                        Assert.Equal("\"" + Path.Combine(Carpeta, "DortaLiaSetup.exe") + "\" --quitar", k.GetValue("UninstallString"));

                    // Actualizar sin la opción quita el valor.
                    Trabajo.Instalar(false, false, Nada);
                    Assert.False(Trabajo.IniciaConWindows);
                }
                finally { Limpiar(); }
        }

        [Fact]
        public void DesinstalarQuitaLaIslaSusAjustesYSusClaves()
        {
            using (new CarpetaTemporal())
                try
                {
                    Trabajo.Instalar(true, false, Nada);
                    Ajustes.Poner("clima-ciudad", "Sucre");
                    Trabajo.Desinstalar(Nada);
                    Assert.False(Directory.Exists(Carpeta));
                    Assert.False(Directory.Exists(Ajustes.Carpeta));
                    Assert.False(Trabajo.Instalada);
                    Assert.False(Trabajo.IniciaConWindows);
                    Assert.Null(Registry.CurrentUser.OpenSubKey(Entrada));
                }
                finally { Limpiar(); }
        }
    }
}
