using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace CytaVo.IslaInstalador {
    /// <summary>
    /// Lo que hace el instalador: copiar la isla, el arranque con Windows, el acceso del menú Inicio,
    /// la entrada de «Aplicaciones instaladas», y quitarlo todo al desinstalar.
    /// </summary>
    static class Trabajo {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run", Nombre = "CytaVo Isla";
        const string Entrada = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CytaVoIsla";

        /// <summary>La versión de este instalador (1.5).</summary>
        static readonly Version Esta = typeof(Trabajo).Assembly.GetName().Version;

        // Las rutas se calculan en cada uso.
        static string Carpeta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CytaVo", "Isla");
        static string Exe => Path.Combine(Carpeta, "DortaLia.exe");
        static string Desinstalador => Path.Combine(Carpeta, "DortaLiaSetup.exe");
        static string Acceso => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "CytaVo Isla.lnk");

        /// <summary>"" o la frase para la pantalla final: lo que no salió y no estropea el trabajo.</summary>
        public static string Aviso { get; private set; } = "";

        public static bool Instalada => File.Exists(Exe);

        /// <summary>La versión de archivo del DortaLia.exe instalado, o null si no lo hay.</summary>
        public static Version VersionInstalada {
            get {
                if (!Instalada) return null;
                var v = FileVersionInfo.GetVersionInfo(Exe);
                return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
            }
        }

        public static bool HayMasNueva => Instalada && VersionInstalada > Esta;

        public static bool IniciaConWindows {
            get { using (var k = Registry.CurrentUser.OpenSubKey(Run)) return k != null && k.GetValue(Nombre) != null; }
        }

        public static bool TieneAcceso => File.Exists(Acceso);

        public static void AbrirInstalada() {
            Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true, WorkingDirectory = Carpeta });
        }

        public static void Instalar(bool conWindows, bool conAcceso, Action<string, double> avance) {
            Pasos(avance, decir => {
                // La isla que está abierta (puede ser la que pidió esta actualización) suelta sus archivos.
                decir("Cerrando la isla…", 0.1);
                CerrarIsla();

                // Cada recurso «carga/...» va a la carpeta con su ruta: carga/letras/x.ttf → letras\x.ttf.
                decir("Copiando la isla…", 0.3);
                var yo = typeof(Trabajo).Assembly;
                foreach (var recurso in yo.GetManifestResourceNames()) {
                    if (!recurso.StartsWith("carga/")) continue;
                    string destino = Path.Combine(Carpeta, recurso.Substring(6).Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    using (var origen = yo.GetManifestResourceStream(recurso))
                    using (var salida = File.Create(destino))
                        origen.CopyTo(salida);
                }
                // Este instalador se queda como desinstalador, salvo si ya es ese mismo archivo.
                if (!string.Equals(Path.GetFullPath(yo.Location), Path.GetFullPath(Desinstalador), StringComparison.OrdinalIgnoreCase))
                    File.Copy(yo.Location, Desinstalador, true);

                decir("Preparando el arranque con Windows…", 0.55);
                using (var k = Registry.CurrentUser.CreateSubKey(Run)) {
                    if (conWindows) k.SetValue(Nombre, "\"" + Exe + "\"");
                    else k.DeleteValue(Nombre, false);
                }

                decir("Creando el acceso del menú Inicio…", 0.7);
                // Sin Windows (en Mono) no hay WScript.Shell: queda una frase en Aviso y se sigue.
                if (conAcceso) {
                    try {
                        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        dynamic acceso = shell.CreateShortcut(Acceso);
                        acceso.TargetPath = Exe;
                        acceso.WorkingDirectory = Carpeta;
                        acceso.Save();
                    } catch (Exception) {
                        Avisar("No se pudo crear el acceso en el menú Inicio; la isla está en " + Carpeta + ".");
                    }
                } else File.Delete(Acceso);

                decir("Registrando la isla en Windows…", 0.85);
                using (var k = Registry.CurrentUser.CreateSubKey(Entrada)) {
                    k.SetValue("DisplayName", "CytaVo Isla");
                    k.SetValue("DisplayVersion", Esta.ToString(2));
                    k.SetValue("Publisher", "CytaVo Software Solutions");
                    k.SetValue("DisplayIcon", Exe);
                    k.SetValue("InstallLocation", Carpeta);
                    k.SetValue("UninstallString", "\"" + Desinstalador + "\" --quitar");
                }

                decir("Abriendo la isla…", 1);
                try { AbrirInstalada(); }
                catch (Exception) { Avisar("La isla quedó instalada, pero no se pudo abrir: ábrela desde " + Exe + "."); }
            });
        }

        public static void Desinstalar(Action<string, double> avance) {
            Pasos(avance, decir => {
                decir("Cerrando la isla…", 0.15);
                CerrarIsla();

                decir("Quitando el arranque y el acceso…", 0.4);
                using (var k = Registry.CurrentUser.OpenSubKey(Run, true)) k?.DeleteValue(Nombre, false);
                File.Delete(Acceso);
                Registry.CurrentUser.DeleteSubKeyTree(Entrada, false);

                decir("Borrando los ajustes…", 0.65);
                string ajustes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CytaVo", "Isla");
                if (Directory.Exists(ajustes)) Directory.Delete(ajustes, true);

                decir("Borrando la isla…", 1);
                try {
                    if (Directory.Exists(Carpeta)) Directory.Delete(Carpeta, true);
                } catch (Exception) {
                    // Este desinstalador suele estar dentro y mientras corre no se puede borrar: un cmd
                    // oculto lo vuelve a intentar cada segundo hasta que se cierre (una hora como mucho).
                    try {
                        Process.Start(new ProcessStartInfo("cmd.exe", "/c for /l %i in (1,1,3600) do (ping -n 2 127.0.0.1 >nul & rmdir /s /q \""
                            + Carpeta + "\" 2>nul & if not exist \"" + Carpeta + "\" exit)") {
                            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath(),
                        });
                    } catch (Exception) {
                        Avisar("No se pudo borrar la carpeta " + Carpeta + ": bórrala a mano cuando cierres esta ventana.");
                    }
                }
            });
        }

        /// <summary>
        /// Empieza con Aviso vacío y cuenta cada paso con avance; si uno falla, lanza con el nombre de ese paso.
        /// </summary>
        private static void Pasos(Action<string, double> avance, Action<Action<string, double>> trabajo) {
            Aviso = "";
            string paso = "";
            try {
                trabajo((t, f) => { paso = t; avance(t, f); });
            } catch (Exception e) {
                throw new Exception("Falló el paso «" + paso.TrimEnd('…') + "»: " + e.Message, e);
            }
        }

        /// <summary>Cierra cada DortaLia abierto que no sea este proceso.</summary>
        private static void CerrarIsla() {
            int yo = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName("DortaLia"))
                using (p) {
                    // One that exits on its own meanwhile is left alone.
                    if (p.Id != yo) try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
                }
        }

        private static void Avisar(string frase) {
            Aviso = Aviso.Length > 0 ? Aviso + " " + frase : frase;
        }
    }
}
