/*
 * Holds one result's name, detail, path and type as strings.
 */
namespace CytaVo.Isla
{
    internal class Resultado
    {
        public string Nombre = "", Detalle = "", Ruta = "", Tipo = "";
    }
}
