/*
 * Covers several small parts: the Ajustes settings file and the Interruptores switches stored in
 * it, the Instalador startup value, Resorte settling, Buscador calculations, Recorte secret
 * detection and Privacidad reading camera use from the registry. Registry tests write real
 * current-user keys and remove them in finally blocks. This keeps later runs unaffected even when
 * an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CytaVo.Isla;
using Microsoft.Win32;
using Xunit;

namespace CytaVoIsla.Tests
{
    public class IslaTests
    {
        [Fact]
        public void AjustesGuardaEnDiscoYBorraConVacio()
        {
            using (var c = new CarpetaTemporal())
            {
                Ajustes.Poner("clima-ciudad", "Sucre, Bolivia");
                Ajustes.Poner("clima-lat", "-19.04");
                // Otra carpeta y vuelta: los valores salen otra vez del archivo.
                c.Apuntar(c.Ruta + "/otra");
                Assert.Equal("", Ajustes.Leer("clima-ciudad"));
                c.Apuntar(c.Ruta);
                Assert.Equal("Sucre, Bolivia", Ajustes.Leer("clima-ciudad"));
                // Setting an empty value removes the key; after the round trip it reads empty
                // while the other key survives.
                Ajustes.Poner("clima-ciudad", "");
                c.Apuntar(c.Ruta + "/otra");
                c.Apuntar(c.Ruta);
                Assert.Equal("", Ajustes.Leer("clima-ciudad"));
                Assert.Equal("-19.04", Ajustes.Leer("clima-lat"));
            }
        }

        [Fact]
        public void InterruptoresEncendidosSalvoNo()
        {
            using (new CarpetaTemporal())
            {
                // A switch with no stored value counts as on; turning it off stores "no".
                Assert.True(Interruptores.Activo("camara"));
                Interruptores.Poner("camara", false);
                Assert.False(Interruptores.Activo("camara"));
                Assert.Equal("no", Ajustes.Leer("camara"));
                Interruptores.Poner("camara", true);
                Assert.True(Interruptores.Activo("camara"));
            }
        }

        [Fact]
        public void InstaladorPoneYQuitaElArranque()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            try
            {
                Instalador.PonerArranque(true);
                Assert.True(Instalador.ArrancaConWindows);
                using (var k = Registry.CurrentUser.OpenSubKey(run))
                    Assert.Equal("\"" + typeof(Instalador).Assembly.Location + "\"", k.GetValue("CytaVo Isla"));
                Instalador.PonerArranque(false);
                Assert.False(Instalador.ArrancaConWindows);
            }
            finally
            {
                // DeleteValue with false does not throw when the value is already gone.
                using (var k = Registry.CurrentUser.CreateSubKey(run)) k.DeleteValue("CytaVo Isla", false);
            }
        }

        [Fact]
        public void ResorteLlegaALaMetaYQuedaQuieto()
        {
            var r = new Resorte(14, 0.85, 860);
            // A new spring starts at rest; setting Meta puts it in motion.
            Assert.True(r.Quieto);
            r.Meta = 250;
            Assert.False(r.Quieto);
            // Steps of 1/60 s, capped at 240 steps or four simulated seconds, must settle it at
            // 250 to one decimal place.
            for (int i = 0; i < 240 && !r.Quieto; i++) r.Paso(1 / 60.0);
            Assert.True(r.Quieto);
            Assert.Equal(250, r.Valor, 1);
        }

        [Theory]
        [InlineData("2+3*4", "14")]
        [InlineData("50%*8", "4")]
        [InlineData("3x4", "12")]
        [InlineData("2+", null)]
        public void BuscadorHaceCuentasYTerminaEnLaWeb(string texto, string cuenta)
        {
            var b = new Buscador();
            b.Preparar();
            List<Resultado> lista = null;
            using (var listo = new ManualResetEventSlim())
            {
                // Results arrive through the callback, so the test waits up to ten seconds for it.
                b.Buscar(texto, l => { lista = l; listo.Set(); });
                Assert.True(listo.Wait(10000));
            }
            // In every case here the last result is the web search.
            Assert.Equal("web", lista[lista.Count - 1].Tipo);
            Resultado r = lista.Find(x => x.Tipo == "cuenta");
            // The cuenta result carries the computed value in Ruta. For example, 50% is 0.5, times
            // 8 gives 4, and x counts as multiplication; an incomplete "2+" gives no cuenta
            // result.
            Assert.Equal(cuenta, r?.Ruta);
        }

        [Theory]
        [InlineData("Passw0rd", true)]
        [InlineData("123456", true)]
        [InlineData("1234567", false)]
        [InlineData("a1b2c3d4e5f6g7h8i9j0k", true)]
        [InlineData("hola mundo", false)]
        [InlineData("https://Ejemplo.com/Ab1", false)]
        [InlineData("pedro@correo.com", false)]
        [InlineData("hola-mundo", false)]
        [InlineData("abc", false)]
        public void RecorteReconoceSecretos(string texto, bool secreto)
        {
            // Six digits count as a secret but seven do not; mixed letters and digits count, while
            // text with spaces, links, addresses, hyphenated words and short strings do not.
            Assert.Equal(secreto, Recorte.PareceSecreto(texto));
        }

        [Fact]
        public void PrivacidadDiceQuienUsaLaCapacidad()
        {
            const string raiz = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\pruebacytavo";
            try
            {
                // A store app key with a start time and a zero stop counts as in use, and this
                // package is reported as "Cámara".
                using (var k = Registry.CurrentUser.CreateSubKey(raiz + @"\Microsoft.WindowsCamera_8wekyb3d8bbwe"))
                { k.SetValue("LastUsedTimeStart", 133L, RegistryValueKind.QWord); k.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord); }
                Assert.Equal("Cámara", Privacidad.EnUso("pruebacytavo"));

                // La de la tienda se detiene: queda el programa de escritorio.
                using (var k = Registry.CurrentUser.CreateSubKey(raiz + @"\Microsoft.WindowsCamera_8wekyb3d8bbwe"))
                    k.SetValue("LastUsedTimeStop", 140L, RegistryValueKind.QWord);
                // A desktop program's key holds its path with # for separators. With the store app
                // stopped, the program's executable name is reported.
                using (var k = Registry.CurrentUser.CreateSubKey(raiz + @"\NonPackaged\C:#Program Files#Zoom#bin#Zoom.exe"))
                { k.SetValue("LastUsedTimeStart", 150L, RegistryValueKind.QWord); k.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord); }
                Assert.Equal("Zoom", Privacidad.EnUso("pruebacytavo"));

                using (var k = Registry.CurrentUser.CreateSubKey(raiz + @"\NonPackaged\C:#Program Files#Zoom#bin#Zoom.exe"))
                    k.SetValue("LastUsedTimeStop", 160L, RegistryValueKind.QWord);
                // Once every stop time is set, nothing is in use and EnUso returns null.
                Assert.Null(Privacidad.EnUso("pruebacytavo"));
            }
            finally
            {
                // The whole test-only capability tree is deleted; the false argument avoids an
                // error if it is absent.
                Registry.CurrentUser.DeleteSubKeyTree(raiz, false);
            }
        }
    }
}
