using System;
using CytaVo.Isla;
using Xunit;

namespace CytaVoIsla.Tests
{
    public class TemporizadorTests
    {
        // Las esperas se fingen echando atrás la hora de fin.
        [Fact]
        public void ElegirIniciarPausarSeguirYCancelar()
        {
            var t = new Temporizador();
            Assert.Equal(TimeSpan.FromMinutes(5), t.Total);   // el primer chip
            t.Elegir(10);
            t.Iniciar();
            Assert.True(t.Corriendo && t.Activo);
            t.fin -= TimeSpan.FromMinutes(4);
            Assert.Equal("6:00", Temporizador.Texto(t.Restante));
            Assert.Equal(0.4, t.Avance, 3);

            t.Pausar();
            Assert.True(t.Pausado && t.Activo && !t.Corriendo);
            // En pausa el reloj no cuenta: ni aunque la hora de fin haya pasado.
            t.fin -= TimeSpan.FromHours(1);
            Assert.False(t.Termino());
            Assert.Equal("6:00", Temporizador.Texto(t.Restante));

            t.Iniciar();   // sigue desde lo que quedaba, no desde el Total
            Assert.True(t.Corriendo && !t.Pausado);
            Assert.Equal("6:00", Temporizador.Texto(t.Restante));

            t.Cancelar();
            Assert.False(t.Activo);
            Assert.Equal(TimeSpan.FromMinutes(10), t.Restante);
            Assert.Equal(0, t.Avance);
            // También desde la pausa.
            t.Iniciar(); t.Pausar(); t.Cancelar();
            Assert.False(t.Activo);
        }

        [Fact]
        public void TerminoDaVerdaderoUnaSolaVez()
        {
            var t = new Temporizador();
            t.Elegir(1);
            t.Iniciar();
            t.fin -= TimeSpan.FromSeconds(59);
            Assert.False(t.Termino());
            Assert.Equal("0:01", Temporizador.Texto(t.Restante));
            t.fin -= TimeSpan.FromSeconds(1);
            Assert.Equal(1, t.Avance);
            Assert.True(t.Termino());
            Assert.False(t.Activo);
            Assert.False(t.Termino());
            // El aviso «Temporizador de 1 minuto» lee el Total después del final.
            Assert.Equal(TimeSpan.FromMinutes(1), t.Total);
        }

        [Theory]
        [InlineData(300, "5:00")]
        [InlineData(3599.2, "1:00:00")]
        [InlineData(3725, "1:02:05")]
        public void TextoCuentaLosSegundosAMediasHaciaArriba(double segundos, string texto)
        {
            Assert.Equal(texto, Temporizador.Texto(TimeSpan.FromSeconds(segundos)));
        }
    }
}
