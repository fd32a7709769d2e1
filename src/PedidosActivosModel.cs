/*
 * Holds one active delivery order's data and exposes read-only strings that format its amount,
 * address, phone with courier, and date for display.
 */
namespace RallaVik;

public class PedidosActivosModel
{
    public int IdDomicilio { get; set; }
    public string ClienteNombre { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string NombreMensaj { get; set; } = string.Empty;
    public decimal MontoTotal { get; set; }
    public int DomiEstatus { get; set; }
    public DateTime DomiDate { get; set; }
    public string OriginUrl { get; set; } = string.Empty;
    public string FarmaciaTag { get; set; } = string.Empty;
    
    /// <summary>
    /// The dollar sign is literal while N2 follows the current culture, so 1234.5 shows as
    /// $1,234.50 under en-US.
    /// </summary>
    public string MontoTotalFormatted => $"${MontoTotal:N2}";
    public string DetailDireccion => $"📍 Dir: {Direccion}";
    /// <summary>
    /// A null or empty phone shows as N/A.
    /// </summary>
    public string DetailPhoneAndCourier => $"📞 Tel: {(string.IsNullOrEmpty(Telefono) ? "N/A" : Telefono)} | 🏍️: {NombreMensaj}";
    /// <summary>
    /// Formats as day/month/year with a 24-hour clock.
    /// </summary>
    public string DetailFecha => $"📅 Fecha: {DomiDate:dd/MM/yyyy HH:mm}";
}
