/*
 * Checks how Correo stores an account: the address is trimmed and the password is kept in the
 * settings file only as user-scoped DPAPI ciphertext. Olvidar erases both. It also covers the
 * lookup that maps an address to one of three IMAP hosts, or to null for unsupported domains.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CytaVo.Isla;
using Xunit;

namespace CytaVoIsla.Tests
{
    public class CorreoTests
    {
        [Fact]
        public void CorreoGuardaLaClaveCifradaYLaOlvida()
        {
            using (new CarpetaTemporal())
            {
                var correo = new Correo();
                // Spaces around the address are trimmed before it is stored.
                Correo.Guardar(" ana@gmail.com ", "abcd efgh ijkl mnop");
                Assert.Equal("ana@gmail.com", Correo.Cuenta);
                Assert.True(correo.Conectado);
                // En el archivo no queda la clave tal cual, sino cifrada con la sesión.
                Assert.DoesNotContain("abcd", File.ReadAllText(Path.Combine(Ajustes.Carpeta, "ajustes.txt")));
                // The stored value is Base64 of ProtectedData output; decrypting it with
                // CurrentUser scope and no entropy must return the original password.
                byte[] cifr = Convert.FromBase64String(Ajustes.Leer("correo-clave"));
                Assert.Equal("abcd efgh ijkl mnop",
                    Encoding.UTF8.GetString(ProtectedData.Unprotect(cifr, null, DataProtectionScope.CurrentUser)));

                Correo.Olvidar();
                Assert.Equal("", Correo.Cuenta);
                Assert.Equal("", Ajustes.Leer("correo-clave"));
                Assert.False(correo.Conectado);
                // Sin cuenta no se empieza a mirar.
                correo.Iniciar();
                // With no account, Iniciar leaves the state at "sin conectar".
                Assert.Equal("sin conectar", correo.Estado);
            }
        }

        [Fact]
        public void CorreoNoCompatibleNiSeIntenta()
        {
            Assert.Null(Correo.Servidor("ana@outlook.com"));
            // An address with no known server makes Probar return NoCompatible.
            Assert.Equal(Correo.NoCompatible, Correo.Probar("ana@outlook.com", "clave"));
        }

        [Theory]
        [InlineData("Ana@GMAIL.com", "imap.gmail.com")]
        [InlineData("luis@yahoo.com.ar", "imap.mail.yahoo.com")]
        [InlineData("eva@me.com", "imap.mail.me.com")]
        public void CorreoConoceLosTresProveedores(string cuenta, string servidor)
        {
            // The domain match ignores case, and a country-suffixed domain still maps to its
            // provider's host.
            Assert.Equal(servidor, Correo.Servidor(cuenta));
        }
    }
}
