/*
 * Exercises Calendario in four ways: the local agenda kept on disk, the iCalendar parser Leer, the
 * remote refresh Revisar against a one-shot local HTTP server, and the link check EnlaceValido.
 * Tests that touch disk run inside CarpetaTemporal, which points the config and data folders at a
 * new temporary directory. Each such test therefore starts with no agenda and no saved link, and
 * later Calendario instances read back what earlier ones wrote there.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CytaVo.Isla;
using Xunit;

namespace CytaVoIsla.Tests
{
    public class CalendarioTests
    {
        [Fact]
        public void AgendaGuardaLosEventosLocalesYLosQuita()
        {
            using (new CarpetaTemporal())
            {
                var cal = new Calendario();
                // A fresh temporary folder has no agenda file yet, so HayAgenda starts false.
                Assert.False(cal.HayAgenda);
                DateTime manana = DateTime.Today.AddDays(1);
                // Times are built from tomorrow, which is always after this week's Monday, so
                // these events always survive the Monday cutoff whatever day the test runs.
                cal.AgregarLocal("Dentista", manana.AddHours(10), false, "");
                cal.AgregarLocal("Cumpleaños de Elena", manana.AddHours(15), true, "");
                // Ten days ago is always before this week's Monday, since that Monday is at most
                // six days back, so this event is written but never read back.
                cal.AgregarLocal("Reunión pasada", DateTime.Today.AddDays(-10), false, "");

                // Una nueva agenda lee agenda.txt: por hora, y lo de antes de este lunes no sale.
                var otra = new Calendario();
                Assert.True(otra.HayAgenda);
                // Events come back ordered by start: the all-day one starts at midnight tomorrow,
                // before the 10:00 appointment, so it comes first even though it was added second.
                Assert.Equal(new[] { "Cumpleaños de Elena", "Dentista" }, otra.Eventos.Select(e => e.Titulo));
                Evento dia = otra.Eventos[0], cita = otra.Eventos[1];
                Assert.True(dia.TodoElDia && dia.Local);
                Assert.Equal(manana, dia.Inicio);
                Assert.Equal(manana.AddDays(1), dia.Fin);
                // The timed event ends one hour after its start, 10:00 to 11:00, while the all-day
                // one spans midnight to the next midnight.
                Assert.Equal(manana.AddHours(11), cita.Fin);

                // Removal by Id is persisted, so a third instance reading the file sees only the
                // remaining event.
                otra.QuitarLocal(cita.Id);
                Assert.Equal(new[] { "Cumpleaños de Elena" }, otra.Eventos.Select(e => e.Titulo));
                Assert.Single(new Calendario().Eventos);
            }
        }

        [Fact]
        public void LeerICalTomaFechasTitulosYEnlaces()
        {
            // CRLF-joined calendar with three events covering a date-only start, UTC times with
            // escaped and folded text, and a TZID time with no DTEND.
            string ics = string.Join("\r\n",
                "BEGIN:VCALENDAR",
                "BEGIN:VEVENT",
                "DTSTART;VALUE=DATE:20300310",
                "SUMMARY:Feriado",
                "END:VEVENT",
                "BEGIN:VEVENT",
                "DTSTART:20300311T140000Z",
                "DTEND:20300311T150000Z",
                "SUMMARY:Revisi\\, de \\;ventas\\ncon",
                "  el equipo",
                "LOCATION:Sala 2",
                "DESCRIPTION:Entra en https://meet.google.com/abc-defg-hij\\, gracias",
                "BEGIN:VALARM",
                "DESCRIPTION:https://alarma.example/no",
                "END:VALARM",
                "END:VEVENT",
                "BEGIN:VEVENT",
                "DTSTART;TZID=America/La_Paz:20300312T093000",
                "SUMMARY:Sin fin",
                "URL:https://ejemplo.bo/r",
                "DESCRIPTION:https://otro.bo/x",
                "END:VEVENT",
                "END:VCALENDAR");
            var ev = Calendario.Leer(ics);

            // The DESCRIPTION inside the nested VALARM neither creates an event nor supplies the
            // second event's link.
            Assert.Equal(3, ev.Count);
            Assert.True(ev[0].TodoElDia);
            Assert.Equal(new DateTime(2030, 3, 10), ev[0].Inicio);
            // A date-only start with no DTEND becomes a one-day all-day span, 10 March to 11
            // March.
            Assert.Equal(new DateTime(2030, 3, 11), ev[0].Fin);
            Assert.Equal("", ev[0].Enlace);

            // The escapes \, \; and \n become a comma, a semicolon and a newline. The folded line
            // loses its first leading space, so "  el equipo" adds " el equipo" after "con".
            Assert.Equal("Revisi, de ;ventas\ncon el equipo", ev[1].Titulo);
            Assert.False(ev[1].TodoElDia);
            // Times ending in Z are UTC and are converted to local time, so the expected value
            // depends on the machine's time zone.
            Assert.Equal(new DateTime(2030, 3, 11, 14, 0, 0, DateTimeKind.Utc).ToLocalTime(), ev[1].Inicio);
            Assert.Equal(new DateTime(2030, 3, 11, 15, 0, 0, DateTimeKind.Utc).ToLocalTime(), ev[1].Fin);
            // The link is taken from the unescaped DESCRIPTION and stops before the comma that
            // follows it.
            Assert.Equal("https://meet.google.com/abc-defg-hij", ev[1].Enlace);

            // Con TZID la hora se toma tal cual; sin DTEND termina cuando empieza; URL manda.
            Assert.Equal(new DateTime(2030, 3, 12, 9, 30, 0), ev[2].Inicio);
            Assert.Equal(ev[2].Inicio, ev[2].Fin);
            Assert.Equal("https://ejemplo.bo/r", ev[2].Enlace);
        }

        [Fact]
        public void RevisarLeeElCalendarioYGuardaLoUltimoSiFalla()
        {
            using (new CarpetaTemporal())
            {
                var libre = new TcpListener(IPAddress.Loopback, 0);
                libre.Start();
                // Port 0 makes the system pick a free port; the listener is stopped so that
                // HttpListener can bind that same port.
                int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
                libre.Stop();
                var servidor = new HttpListener();
                servidor.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
                servidor.Start();
                // The server answers exactly one request on a pool thread. Its event starts
                // tomorrow in UTC so the past-event cutoff does not drop it.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    var c = servidor.GetContext();
                    byte[] b = Encoding.UTF8.GetBytes("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nDTSTART:"
                        + DateTime.UtcNow.AddDays(1).ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\nSUMMARY:Clase\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                });

                // Guardar stores the link for later instances, which is why the new Calendario is
                // already Conectado.
                Calendario.Guardar("http://127.0.0.1:" + puerto + "/basic.ics");
                var cal = new Calendario();
                var listo = new AutoResetEvent(false);
                // Revisar completes in the background and raises Cambio. The AutoResetEvent lets
                // the test wait up to ten seconds and rearms itself for the second wait.
                cal.Cambio += () => listo.Set();
                Assert.True(cal.Conectado);
                cal.Revisar(true);
                Assert.True(listo.WaitOne(10000));
                Assert.Equal("", cal.Error);
                Assert.Equal("Clase", Assert.Single(cal.Eventos).Titulo);
                Assert.False(cal.Eventos[0].Local);

                // Sin servidor: queda el error y se guardan los eventos que ya se tenían.
                servidor.Close();
                // With the listener closed the request fails: Error is set, and the events from
                // the previous successful read are kept.
                cal.Revisar(true);
                Assert.True(listo.WaitOne(10000));
                Assert.NotEqual("", cal.Error);
                Assert.Single(cal.Eventos);

                // Desconectar clears both the remote events and the error text.
                cal.Desconectar();
                Assert.Empty(cal.Eventos);
                Assert.Equal("", cal.Error);
            }
        }

        [Theory]
        [InlineData("https://calendar.google.com/calendar/ical/ana%40gmail.com/private-abc/basic.ics", true)]
        [InlineData("http://ejemplo.bo/agenda.ICS?x=1", true)]
        [InlineData("webcal://ejemplo.bo/agenda.ics", false)]
        [InlineData("https://calendar.google.com/calendar/r", false)]
        [InlineData("basic.ics", false)]
        public void EnlaceValidoPideHttpYPuntoIcs(string texto, bool valido)
        {
            // Only http or https links whose path ends in .ics, ignoring case and with any query
            // allowed, pass; webcal links, plain pages and bare file names do not.
            Assert.Equal(valido, Calendario.EnlaceValido(texto));
        }
    }
}
