// ============================================================
// MiNube Desktop — Modelos DTO compartidos
// ============================================================

using System;

namespace MiNube.Desktop.Models
{
    // ---------- AUTH ----------

    public class AuthResponseDto
    {
        /// <summary>
        /// When a response omits a string field, the initializer leaves an empty string rather than
        /// null; NombreCompleto is the one nullable field here.
        /// </summary>
        public string Token { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string? NombreCompleto { get; set; }
    }

    // ---------- CARPETAS ----------

    public class CarpetaDto
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Null when the folder has no parent folder.
        /// </summary>
        public int? CarpetaPadreId { get; set; }
        public DateTime FechaCreacion { get; set; }
    }

    // ---------- ARCHIVOS ----------

    public class ArchivoDto
    {
        public int Id { get; set; }
        public string NombreOriginal { get; set; } = string.Empty;
        public string TipoMime { get; set; } = string.Empty;
        /// <summary>
        /// A long, so sizes beyond int's 2,147,483,647 bytes still fit.
        /// </summary>
        public long TamañoOriginalBytes { get; set; }
        public string? Extension { get; set; }
        public int? CarpetaId { get; set; }
        public DateTime FechaSubida { get; set; }
    }

    // ---------- UPLOAD ----------

    public class UploadInitResponse
    {
        public string UploadId { get; set; } = "";
        public int TotalChunks { get; set; }
    }

    // ---------- MANIFEST ----------

    public class ManifestEntry
    {
        public bool EsCarpeta { get; set; }
        public int? CloudId { get; set; }
        public long Size { get; set; }
        public DateTime LastWrite { get; set; }
    }

    // ---------- UPDATES ----------

    public class UpdateInfo
    {
        /// <summary>
        /// UpdateService reads this flag only to choose which log line to write, and returns the
        /// whole object either way.
        /// </summary>
        public bool HayActualizacion { get; set; }
        public string Version { get; set; } = "";
        public string NotasCambio { get; set; } = "";
        public long TamañoBytes { get; set; }
        /// <summary>
        /// Passed as-is to HttpClient.GetAsync, so it may be absolute or relative to the client's
        /// base address.
        /// </summary>
        public string UrlDescarga { get; set; } = "";
        /// <summary>
        /// UpdateService compares this hex string case-insensitively with the SHA-256 of the
        /// downloaded zip and aborts the install on any difference.
        /// </summary>
        public string HashSHA256 { get; set; } = "";
        public bool ForzarActualizacion { get; set; }
    }
}
