/*
 * Holds one delivery order as the courier's order list receives it as JSON, and derives display
 * strings from its raw fields so the view binds to ready text.
 */
namespace RallaVik;

public class DomicilioMensajeroModel
{
    public string Id { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string ClienteNombre { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public decimal MontoTotal { get; set; }
    public string TipoPago { get; set; } = string.Empty;
    /// <summary>
    /// Null when not given; a null or zero value makes DetailPago show the payment type alone,
    /// because the lifted comparison with null is false.
    /// </summary>
    public decimal? VueltoDe { get; set; }
    public string Observaciones { get; set; } = string.Empty;
    public string UrlLocation { get; set; } = string.Empty;

    /// <summary>
    /// N2 formats with the current culture, so 1234.5 gives "$1,234.50" under an English culture.
    /// </summary>
    public string MontoTotalFormatted => $"${MontoTotal:N2}";
    public string DetailDireccion => $"📍 Dir: {Direccion}";
    /// <summary>
    /// A null or empty phone shows as "N/A".
    /// </summary>
    public string DetailTelefono => $"📞 Tel: {(string.IsNullOrEmpty(Telefono) ? "N/A" : Telefono)}";
    /// <summary>
    /// The cash the client pays with is shown only when change is needed.
    /// </summary>
    public string DetailPago => VueltoDe > 0 ? $"💵 {TipoPago} (paga con ${VueltoDe:N2})" : $"💵 {TipoPago}";
    public string DetailObservaciones => $"📝 {Observaciones}";
    /// <summary>
    /// Whitespace-only observations count as none.
    /// </summary>
    public bool HasObservaciones => !string.IsNullOrWhiteSpace(Observaciones);
}
