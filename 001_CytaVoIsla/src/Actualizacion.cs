/*
 * Checks a remote JSON manifest for a newer installer and downloads it. Revisar reads the
 * manifest, rejects it if the product, size, hash length, URL prefix, ECDSA signature or version
 * check fails, and returns a Nueva or null. Bajar takes that Nueva, downloads to a temporary file,
 * and renames it to the final path only if both size and SHA-256 match. Both methods OR TLS 1.2
 * into the process-wide ServicePointManager protocols.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace CytaVo.Isla
{
    // Autoactualización de la Isla mediante un manifiesto firmado.
    internal static class Actualizacion
    {
        private const string Producto = "DortaLia";
        private const string Manifiesto = "https://av.updates.example/isla/actualizacion.json";
        private const string Origen = "https://av.updates.example/isla/";
        /// <summary>
        /// Public keys in CNG ECC public-blob format, as Base64; a signature is accepted if any one
        /// of them verifies it.
        /// </summary>
        private static readonly string[] Llaves = new string[] {
            "RUNTMSAAAABFUbbzacfkPJBBklRZ+sl4jLf9Z343k4PKn3KkSdsFyGCNGeN4GycbLyinV3dyFZyZMYHoN9sNeF2dIn3O8pHo",
            "RUNTMSAAAADDS0cj5kVAhpxFCKTpXyO+JNl8nJ7Q7hiz9kyVKD51tnUjvlq/cjtuGqYz8iRUpR0PIw2C/DeCvP0Zjw9bdcBp" };

        public class Nueva { public string Version, Url, Sha256; public long Tamano; }

        public static bool EsMasNueva(string v)
        {
            Version r, a;
            // Returns false if either string fails to parse. Version compares numerically, so
            // "1.10" counts as newer than "1.9".
            return Version.TryParse(v, out r) && Version.TryParse(Isla.Version, out a) && r > a;
        }

        public static Nueva Revisar()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string m;
            // The ticks query string makes each request URL unique, which sidesteps cached copies
            // of the manifest.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Manifiesto + "?t=" + DateTime.UtcNow.Ticks);
            req.Timeout = 20000; req.ReadWriteTimeout = 20000; req.UserAgent = Producto + "/" + Isla.Version;
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader rd = new StreamReader(s, Encoding.UTF8)) { char[] bz = new char[16384]; int l = rd.ReadBlock(bz, 0, bz.Length); m = new string(bz, 0, l); }
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            var d = ser.Deserialize<Dictionary<string, object>>(m);
            // Missing or null keys yield "", so the checks below reject the manifest rather than
            // throwing.
            Func<string, string> G = k => (d.ContainsKey(k) && d[k] != null) ? Convert.ToString(d[k]) : "";
            Nueva n = new Nueva { Version = G("version"), Url = G("url"), Sha256 = G("sha256").ToLowerInvariant() };
            // Accepts sizes from 1 to 62914560 bytes (60 × 1024 × 1024).
            long tam; if (!long.TryParse(G("tamano"), out tam) || tam <= 0 || tam > 60L * 1024 * 1024) return null; n.Tamano = tam; // tope operativo ~60 MB
            if (G("producto") != Producto || n.Sha256.Length != 64) return null;
            // Ordinal prefix match confines downloads to the Origen location.
            if (!n.Url.StartsWith(Origen, StringComparison.Ordinal)) return null;
            // The signed text is product, version, lowercased hash and size joined by "|", e.g.
            // "DortaLia|1.6|<64 hex>|1048576". Changing the fields or their order invalidates
            // every existing signature.
            string texto = Producto + "|" + n.Version + "|" + n.Sha256 + "|" + tam;
            // Every failed check returns null, so callers cannot tell which check rejected the
            // manifest.
            if (!FirmaValida(texto, G("firma"))) return null;
            if (!EsMasNueva(n.Version)) return null;
            return n;
        }

        private static bool FirmaValida(string texto, string firmaB64) {
            byte[] datos = Encoding.UTF8.GetBytes(texto), firma;
            // A firma that is not valid Base64 fails verification instead of throwing.
            try { firma = Convert.FromBase64String(firmaB64); } catch (Exception) { return false; }
            foreach (string pub in Llaves) {
                try {
                    // If a key fails to import or verify throws, the exception is swallowed and
                    // the next key is tried.
                    using (CngKey key = CngKey.Import(Convert.FromBase64String(pub), CngKeyBlobFormat.EccPublicBlob))
                    using (ECDsaCng e = new ECDsaCng(key)) {
                        e.HashAlgorithm = CngAlgorithm.Sha256;
                        if (e.VerifyData(datos, firma)) return true;
                    }
                } catch (Exception) { }
            }
            return false;
        }

        public static string Bajar(Nueva n)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string dir = Path.Combine(Path.GetTempPath(), "CytaVo", "Isla");
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, "DortaLiaSetup-" + n.Version + ".exe");
            // The download goes to a ".bajando" file, so dest only ever holds a file that passed
            // verification.
            string tmp = dest + ".bajando";
            try { File.Delete(tmp); } catch (Exception) { }
            using (WebClient wc = new WebClient()) {
                wc.Headers[HttpRequestHeader.UserAgent] = Producto + "/" + Isla.Version;
                wc.DownloadFile(n.Url + "?v=" + n.Version, tmp);
            }
            FileInfo fi = new FileInfo(tmp);
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(tmp)) hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            // The hash is lowercase hex without dashes, which matches the lowercased Sha256 from
            // Revisar.
            if (fi.Length != n.Tamano || hash != n.Sha256) {
                try { File.Delete(tmp); } catch (Exception) { }
                throw new Exception("El archivo bajado no es el original de CytaVo.");
            }
            // Any older file at dest is removed first, because File.Move fails when the target
            // exists.
            try { File.Delete(dest); } catch (Exception) { }
            File.Move(tmp, dest);
            return dest;
        }
    }
}
