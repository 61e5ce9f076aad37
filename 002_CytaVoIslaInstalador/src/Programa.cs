using System;
using System.Windows;

namespace CytaVo.IslaInstalador {
    /// <summary>
    /// DortaLiaSetup.exe instala; con «--actualizar» actualiza sin preguntar y con «--quitar» desinstala.
    /// </summary>
    static class Programa {
        [STAThread]
        static void Main(string[] args) {
            string modo = args.Length > 0 ? args[0] : "";
            new Application().Run(new Ventana(modo == "--quitar", modo == "--actualizar"));
        }
    }
}
