namespace MiNube.Desktop.Services
{
    public class UpdateInfo
    {
        public bool HayActualizacion { get; set; }
        public string Version { get; set; } = "";
        public string NotasCambio { get; set; } = "";
        public long TamañoBytes { get; set; }
        public string UrlDescarga { get; set; } = "";
        public string HashSHA256 { get; set; } = "";
        public bool ForzarActualizacion { get; set; }
    }
}
