using System;
using System.Windows;

namespace CytaVo.Isla
{
    /// <summary>
    /// DortaLia.exe muestra la isla; con «--fotos carpeta» guarda en PNG cada estado y cada página de Ajustes.
    /// </summary>
    static class Programa
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "--fotos") { new Isla(true).SacarFotos(args[1]); return; }
            new Application().Run(new Isla(false));
        }
    }
}
