/*
 * Holds one courier as a branch's list returns it, plus the branch URL and tag the maintenance
 * page stamps on after loading.
 */
namespace RallaVik;

public class MensajeroCrudModel
{
    public int VendCode { get; set; }
    public string VendName { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public int VendEstatus { get; set; }
    public string OriginUrl { get; set; } = string.Empty;
    public string FarmaciaTag { get; set; } = string.Empty;

    /// <summary>
    /// Any status other than 1, including 0, shows as inactive.
    /// </summary>
    public string DetailSucursalEstatus => $"🏥 {FarmaciaTag} | {(VendEstatus == 1 ? "✅ Activo" : "⛔ Inactivo")}";
}
