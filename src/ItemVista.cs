using System.Windows;

namespace MiNube.Desktop
{
    /// <summary>
    /// Display row for one file or folder in a listing; every text field defaults to empty so
    /// bindings never see null.
    /// </summary>
    public class ItemVista
    {
        public string Icono { get; set; } = "";
        public string Nombre { get; set; } = "";     // Lo que ve el usuario
        public string Tamaño { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Modificado { get; set; } = "";
        public string Extension { get; set; } = "";

        /// <summary>
        /// Together with Id, tells which kind of entity the row points to.
        /// </summary>
        public bool EsCarpeta { get; set; }
        public int Id { get; set; } // ID de la entidad (Archivo o Recurso)
    }
}
