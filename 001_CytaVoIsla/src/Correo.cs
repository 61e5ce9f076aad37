using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CytaVo.Isla
{
    /// <summary>
    /// Avisos del correo que ya tienes (Gmail, Yahoo, iCloud).
    /// No trata con codigos: guarda la cuenta y una «contrasena de aplicacion»
    /// (la que el propio proveedor genera para que programas como este entren)
    /// y, de vez en cuando, mira si llego algo nuevo.
    /// </summary>
    internal class Correo
    {
        /// <summary>Explicacion comun cuando la cuenta no es de los proveedores compatibles.</summary>
        public const string NoCompatible =
            "Ese correo todavía no es compatible con la isla. Prueba con otra cuenta.";

        /// <summary>Avisa de cada correo que no se habia visto.</summary>
        public event Action<Aviso> Nuevo;

        private Thread hilo;
        private volatile bool parar;
        /// <summary>
        /// Generation number. Iniciar and Detener both raise it, and a loop runs only while its own
        /// number still matches. An old loop therefore ends at its next check, even after a later
        /// Iniciar sets parar back to false.
        /// </summary>
        private int vuelta;

        /// <summary>Estado para el panel de control, en texto sencillo: «sin conectar», «conectado», «error: …».</summary>
        public string Estado = "sin conectar";

        // ------------------------------------------------------------------
        // La cuenta y la contraseña se guardan en el aparato, cifradas con la sesion.

        /// <summary>La cuenta de correo, «nombre@dominio», o cadena vacia si no hay ninguna.</summary>
        public static string Cuenta
        {
            get { return Ajustes.Leer("correo"); }
        }

        /// <summary>
        /// True as soon as an account is stored, before any server has answered. The live state is
        /// in Estado.
        /// </summary>
        public bool Conectado
        {
            get { return Cuenta.Length > 0; }
        }

        /// <summary>Guarda la cuenta y la contraseña de aplicación, cifradas con la sesión de Windows.</summary>
        public static void Guardar(string cuenta, string clave)
        {
            byte[] cifr = ProtectedData.Protect(Encoding.UTF8.GetBytes(clave), null, DataProtectionScope.CurrentUser);
            // The key is written before the account, so Conectado, which looks only at the
            // account, turns true once both are stored.
            Ajustes.Poner("correo-clave", Convert.ToBase64String(cifr));
            Ajustes.Poner("correo", cuenta.Trim());
        }

        /// <summary>Olvida la cuenta: se deja de mirar el correo.</summary>
        public static void Olvidar()
        {
            // Clearing the account is enough to make Conectado false. The stored key is blanked as
            // well so no encrypted blob is left behind.
            Ajustes.Poner("correo", "");
            Ajustes.Poner("correo-clave", "");
        }

        private static string Clave()
        {
            // Returns empty when there is no value, when the Base64 is bad, or when the blob
            // cannot be unprotected for this Windows user. Bucle treats empty as not connected.
            try
            {
                string cifr = Ajustes.Leer("correo-clave");
                if (cifr.Length == 0) return "";
                byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(cifr), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Servidor IMAP segun de donde sea la cuenta. Desconocido -> null.
        /// </summary>
        public static string Servidor(string cuenta)
        {
            // With no '@', IndexOf gives -1 and the whole string is taken as the domain. Any
            // "yahoo." domain counts, whatever comes after the dot.
            string dom = cuenta.Substring(cuenta.IndexOf('@') + 1).ToLowerInvariant();
            if (dom == "gmail.com" || dom == "googlemail.com") return "imap.gmail.com";
            if (dom.StartsWith("yahoo.")) return "imap.mail.yahoo.com";
            if (dom == "icloud.com" || dom == "me.com" || dom == "mac.com") return "imap.mail.me.com";
            return null;
        }

        /// <summary>Prueba la cuenta. Null si entra; si no, un texto para contarlo.</summary>
        public static string Probar(string cuenta, string clave)
        {
            string servidor = Servidor(cuenta);
            if (servidor == null) return NoCompatible;
            try
            {
                // A separate, short-lived connection. Dispose sends LOGOUT. A refused LOGIN comes
                // back as false; any network or TLS exception gets the generic message.
                using (Imap im = new Imap(servidor))
                {
                    if (!im.Entrar(cuenta, clave))
                        return "Tu correo no aceptó la contraseña. Tiene que ser la «contraseña de aplicación», no la de siempre.";
                    return null;
                }
            }
            catch (Exception) { return "No pude conectarme a tu correo. Revisa tu internet e inténtalo de nuevo."; }
        }

        // ------------------------------------------------------------------

        /// <summary>Empieza a mirar (o empieza de nuevo con los ajustes que haya).</summary>
        public void Iniciar()
        {
            // Stopping first raises vuelta, so the loop already running ends. The new loop
            // captures the next number in mia.
            Detener();
            if (!Conectado) { Estado = "sin conectar"; return; }
            parar = false;
            int mia = ++vuelta;
            hilo = new Thread(() => Bucle(mia)) { IsBackground = true, Name = "Correo" };
            hilo.Start();
        }

        /// <summary>Deja de mirar.</summary>
        public void Detener()
        {
            parar = true;
            vuelta++;
            // Detener does not wait for the thread. The loop notices within about a second while
            // idling, or 100 ms while pausing, but a blocking read can hold it up to the 30 s
            // timeout.
            Estado = Conectado ? "conectando" : "sin conectar";
        }

        // ------------------------------------------------------------------

        private void Bucle(int mia)
        {
            // -1 means not yet synced. It is set once from UIDNEXT on the first SELECT and kept
            // across reconnections, so mail that arrived during an outage is still announced.
            long ultimo = -1;
            int espera = 15;

            while (!parar && mia == vuelta)
            {
                string cuenta = Cuenta, clave = Clave();
                // A missing account or key ends the thread with no retry; only a new Iniciar
                // starts it again.
                if (cuenta.Length == 0 || clave.Length == 0) { Estado = "sin conectar"; return; }
                string servidor = Servidor(cuenta);
                if (servidor == null) { Estado = "error: ese correo no es compatible"; return; }

                try
                {
                    Estado = "conectando";
                    using (Imap im = new Imap(servidor))
                    {
                        if (!im.Entrar(cuenta, clave))
                        {
                            Estado = "error: la contraseña ya no sirve";
                            // A refused password leaves the outer loop for good, so a wrong key is
                            // not retried every few minutes. Estado keeps the error.
                            break;
                        }
                        // Lo que ya hubiera se da por visto; solo cuenta lo que llegue desde ahora.
                        long sigue = im.Abrir("INBOX");
                        // With UIDNEXT 120, ultimo becomes 119 and only UIDs from 120 up are
                        // announced. If UIDNEXT is missing, Abrir gives 1, ultimo becomes 0, and
                        // every unread message counts.
                        if (ultimo < 0) ultimo = sigue - 1;

                        Estado = "conectado";
                        // Reset after each successful login. Even a session that ends normally
                        // after 8 minutes passes through the 15 s pause below before reconnecting.
                        espera = 15;
                        bool gmail = servidor == "imap.gmail.com";
                        DateTime basta = DateTime.UtcNow.AddMinutes(8);

                        // Se queda escuchando; cuando el correo lo avisa, o a los 8 minutos, se mira lo nuevo.
                        while (!parar && mia == vuelta && DateTime.UtcNow < basta)
                        {
                            // Searching before each IDLE catches mail that came in between
                            // sessions. The UIDs arrive sorted, so ultimo only grows.
                            foreach (long uid in im.Nuevos(ultimo, gmail))
                            {
                                if (uid <= ultimo) continue;
                                // ultimo moves forward before Leer. A message whose fetch throws
                                // is therefore not announced after reconnecting.
                                ultimo = uid;
                                Aviso a = im.Leer(uid);
                                // The handler is copied first so an unsubscribe between the test
                                // and the call cannot leave it null. Handlers run on this
                                // background thread.
                                Action<Aviso> nuevo = Nuevo;
                                if (a != null && nuevo != null) nuevo(a);
                            }
                            // Idles at least 30 seconds even when the deadline has already passed.
                            // The cancel test lets Detener end IDLE early.
                            im.Esperar(TimeSpan.FromMinutes(Math.Max(0.5, (basta - DateTime.UtcNow).TotalMinutes)),
                                       () => parar || mia != vuelta);
                        }
                    }
                }
                catch (Exception) { Estado = "error: sin conexión, reintentando"; }

                // Reintento con espera creciente, pero siempre mirando si hay que parar.
                for (int s = 0; s < espera * 10 && !parar && mia == vuelta; s++) Thread.Sleep(100);
                // Doubling after the pause gives 15, 30, 60, 120, 240, then 300 s; a successful
                // login sets it back to 15.
                espera = Math.Min(300, espera * 2);
            }
        }
    }

    /// <summary>
    /// Un cliente IMAP hecho a mano, el minimo: entrar, mirar la bandeja y
    /// esperar avisos (IMAP IDLE) sin tener que pedirselos cada poco.
    /// </summary>
    internal class Imap : IDisposable
    {
        // Tope por respuesta: un servidor averiado o hostil no nos llena la memoria.
        private const int Tope = 1 * 1024 * 1024;

        private readonly TcpClient tcp;
        private readonly SslStream ssl;
        /// <summary>
        /// Read-ahead shared by all readers. Bytes past one line stay between bufIni and bufFin for
        /// the next call.
        /// </summary>
        private readonly byte[] buf = new byte[16384];
        private int bufIni, bufFin;
        /// <summary>
        /// Tag counter: commands go out as A1, A2, … so each tagged reply can be matched to its
        /// command.
        /// </summary>
        private int numero;

        public Imap(string servidor)
        {
            tcp = new TcpClient();
            // A failure here never reaches the caller's using block, so the socket is closed
            // before the error goes on.
            try
            {
                // Connecting asynchronously allows a 15 s limit, which TcpClient.Connect does not
                // offer. Port 993 is IMAP over TLS from the start.
                IAsyncResult r = tcp.BeginConnect(servidor, 993, null, null);
                if (!r.AsyncWaitHandle.WaitOne(15000)) throw new System.IO.IOException("tiempo");
                tcp.EndConnect(r);
                ssl = new SslStream(tcp.GetStream(), false);
                ssl.ReadTimeout = 30000; ssl.WriteTimeout = 30000;
                // No validation callback is passed, so the default certificate checks against the
                // host name apply.
                ssl.AuthenticateAsClient(servidor);
                // The greeting is read here so it is not taken as a reply to the first command.
                Linea(); // saludo del servidor
            }
            catch { tcp.Close(); throw; }
        }

        public bool Entrar(string cuenta, string clave)
        {
            clave = clave.Replace(" ", ""); // las generadas llegan en cuatro grupos separados
            return Orden("LOGIN " + Cita(cuenta) + " " + Cita(clave)).Ok;
        }

        /// <summary>Abre una carpeta y dice el numero que tendria el siguiente correo (1 si no lo dice).</summary>
        public long Abrir(string carpeta)
        {
            Respuesta r = Orden("SELECT " + carpeta);
            foreach (string l in r.Lineas)
            {
                // SELECT reports UIDNEXT in an untagged line. The first match wins.
                Match m = Regex.Match(l, @"\[UIDNEXT (\d+)\]");
                if (m.Success) return long.Parse(m.Groups[1].Value);
            }
            return 1;
        }

        /// <summary>Los numeros de correo (UID) mayores que «ultimo» sin leer.</summary>
        public List<long> Nuevos(long ultimo, bool gmail)
        {
            // En Gmail solo los de la bandeja principal: no avisa de facturas ni de propaganda.
            string filtro = gmail ? "X-GM-RAW \"category:primary\" " : "";
            // In IMAP a range n:* always includes the highest UID, even when that is below n. This
            // is why results are filtered again with n > ultimo.
            Respuesta r = Orden("UID SEARCH " + filtro + "UNSEEN UID " + (ultimo + 1) + ":*");
            List<long> uids = new List<long>();
            foreach (string l in r.Lineas)
            {
                // "* SEARCH" is 8 characters. A line with no numbers adds nothing, and an empty
                // list comes back.
                if (!l.StartsWith("* SEARCH")) continue;
                foreach (string t in l.Substring(8).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    long n;
                    if (long.TryParse(t, out n) && n > ultimo) uids.Add(n);
                }
            }
            uids.Sort();
            return uids;
        }

        /// <summary>Quien escribe y sobre que, de un correo; da los datos, no los encabezados.</summary>
        public Aviso Leer(long uid)
        {
            // PEEK leaves the \Seen flag unset, so announcing a message does not mark it read.
            Respuesta r = Orden("UID FETCH " + uid + " (BODY.PEEK[HEADER.FIELDS (FROM SUBJECT)])");
            string texto = string.Join("\r\n", r.Lineas.ToArray());
            // Unir las continuaciones de las cabeceras (un tabulador delante)
            texto = Regex.Replace(texto, @"\r\n[ \t]+", " ");
            string de = "", asunto = "";
            foreach (string l in texto.Split(new string[] { "\r\n" }, StringSplitOptions.None))
            {
                if (l.StartsWith("From:", StringComparison.OrdinalIgnoreCase)) de = l.Substring(5).Trim();
                else if (l.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase)) asunto = l.Substring(8).Trim();
            }
            de = Decodificar(de);
            // "Ana" <a@b> gives Ana, and <a@b> with no name gives a@b. A bare address does not
            // match, and the whole text is used.
            Match nombre = Regex.Match(de, @"^""?([^""<]*?)""?\s*<([^>]+)>");
            string quien = nombre.Success && nombre.Groups[1].Value.Trim().Length > 0
                ? nombre.Groups[1].Value.Trim()
                : (nombre.Success ? nombre.Groups[2].Value : de);
            asunto = Decodificar(asunto);
            if (asunto.Length == 0) asunto = "(Sin asunto)";
            return new Aviso { App = "Correo nuevo", Titulo = quien, Texto = asunto, EsCorreo = true };
        }

        /// <summary>Espera a que la bandeja diga algo (o a que pasen los minutos pedidos, o a que pidan cancelar).</summary>
        public void Esperar(TimeSpan maximo, Func<bool> cancelar)
        {
            string mia = "A" + (++numero);
            Escribir(mia + " IDLE");
            string l = Linea();
            // Without a "+" continuation the server did not start IDLE. The call then pauses 30 s,
            // and Bucle becomes a 30 s search loop.
            if (!l.StartsWith("+")) { System.Threading.Thread.Sleep(30000); return; }

            DateTime fin = DateTime.UtcNow + maximo;
            bool aviso = false;
            while (!aviso && DateTime.UtcNow < fin && !cancelar())
            {
                // Mirar sin bloquear: hay respuesta, o han pasado unos segundos para mirar lo de fuera.
                if (bufIni < bufFin || tcp.Client.Poll(1000000, SelectMode.SelectRead))
                {
                    string t = Linea();
                    // Only EXISTS (a new message count) ends the wait early.
                    if (t.Contains(" EXISTS")) aviso = true;
                    // Cualquier otra cosa (un «* tanto FETCH del rato») se salta
                }
            }
            // DONE ends IDLE. Lines up to the tagged reply are drained so the next command does
            // not read them as its own.
            Escribir("DONE");
            string cierre;
            do { cierre = Linea(); } while (!cierre.StartsWith(mia + " "));
        }

        // ------------------------------------------------------------------

        private class Respuesta { public bool Ok; public List<string> Lineas = new List<string>(); }

        private Respuesta Orden(string texto)
        {
            string mia = "A" + (++numero);
            Escribir(mia + " " + texto);
            Respuesta r = new Respuesta();
            for (;;)
            {
                string l = Linea();
                if (l.StartsWith(mia + " "))
                {
                    // Only OK counts; NO and BAD both give false.
                    r.Ok = l.Substring(mia.Length + 1).StartsWith("OK");
                    return r;
                }
                r.Lineas.Add(l);
            }
        }

        private void Escribir(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s + "\r\n");
            ssl.Write(b, 0, b.Length); ssl.Flush();
        }

        private string Linea()
        {
            StringBuilder sb = new StringBuilder();
            for (;;)
            {
                string l = LineaCruda();
                // Un texto grande llega como «asunto {82}»: los siguientes 82 bytes son parte de la linea
                Match m = Regex.Match(l, @"\{(\d+)\}$");
                if (!m.Success) { sb.Append(l); return sb.ToString(); }
                long n;
                // Checked for each literal and for the running total. Since n is at most 1 MiB,
                // the cast to int below cannot overflow.
                if (!long.TryParse(m.Groups[1].Value, out n) || n > Tope || sb.Length + n > Tope)
                    throw new System.IO.IOException("respuesta demasiado grande");
                sb.Append(l, 0, l.Length - m.Length).Append("\r\n");
                sb.Append(Encoding.UTF8.GetString(Bytes((int)n)));
            }
        }

        // Una linea tal cual llega, leida byte a byte del bufer, sin el fin de linea.
        private string LineaCruda()
        {
            System.IO.MemoryStream m = new System.IO.MemoryStream();
            for (;;)
            {
                if (bufIni >= bufFin) Llenar();
                byte b = buf[bufIni++];
                if (b == 10) // fin de linea
                {
                    byte[] t = m.ToArray();
                    // Lines end in CRLF. A lone LF also ends a line, and the CR is dropped only if
                    // present.
                    int n = t.Length > 0 && t[t.Length - 1] == 13 ? t.Length - 1 : t.Length;
                    return Encoding.UTF8.GetString(t, 0, n);
                }
                if (m.Length >= Tope) throw new System.IO.IOException("línea demasiado larga");
                m.WriteByte(b);
            }
        }

        private byte[] Bytes(int n)
        {
            byte[] o = new byte[n]; int p = 0;
            while (p < n)
            {
                if (bufIni >= bufFin) Llenar();
                int t = Math.Min(n - p, bufFin - bufIni);
                Buffer.BlockCopy(buf, bufIni, o, p, t);
                bufIni += t; p += t;
            }
            return o;
        }

        private void Llenar()
        {
            int n = ssl.Read(buf, 0, buf.Length);
            // Read returns 0 when the server closes. Throwing sends Bucle to its retry path.
            if (n <= 0) throw new System.IO.IOException("cerrado");
            bufIni = 0; bufFin = n;
        }

        /// <summary>Una palabra entre comillas tal como pide IMAP (comillas y barras escapadas).</summary>
        private static string Cita(string s)
        {
            // CR and LF are removed so a value cannot end the command line and start another.
            // Backslashes are escaped before quotes so the added escapes are not doubled.
            return "\"" + s.Replace("\r", "").Replace("\n", "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Decodificar(string s)
        {
            // Whitespace between adjacent encoded words is not part of the text. For example,
            // "=?UTF-8?Q?a?= =?UTF-8?Q?b?=" decodes to "ab".
            s = Regex.Replace(s, @"\?=\s+=\?", "?==?"); // entre dos palabras codificadas seguidas se quitan los espacios

            return Regex.Replace(s, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                try
                {
                    // An unknown charset or bad Base64 throws, and that word is left as it came.
                    Encoding e = Encoding.GetEncoding(m.Groups[1].Value);
                    string c = m.Groups[3].Value;
                    if (m.Groups[2].Value.ToUpperInvariant() == "B")
                        return e.GetString(Convert.FromBase64String(c));

                    // In Q encoding '_' stands for a space. It is replaced before =XX escapes are
                    // read, so =5F stays an underscore.
                    c = c.Replace('_', ' ');
                    List<byte> bs = new List<byte>();
                    for (int i = 0; i < c.Length; i++)
                    {
                        if (c[i] == '=' && i + 2 < c.Length)
                        {
                            bs.Add(byte.Parse(c.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber));
                            i += 2;
                        }
                        else bs.Add((byte)c[i]);
                    }
                    return e.GetString(bs.ToArray());
                }
                catch (Exception) { return m.Value; }
            });
        }

        public void Dispose()
        {
            // LOGOUT is best effort and its reply is not read. Every step swallows errors so
            // Dispose never throws on a dead connection.
            try { Escribir("A" + (++numero) + " LOGOUT"); }
            catch (Exception) { }
            try { ssl.Dispose(); } catch (Exception) { }
            try { tcp.Close(); } catch (Exception) { }
        }
    }
}
