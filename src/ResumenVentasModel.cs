/*
 * Holds a sales summary with a count, total, date text and a two-decimal formatted total.
 */
namespace RallaVik;

public class ResumenVentasModel
{
    public int Cantidad { get; set; }
    public decimal Total { get; set; }
    public string Fecha { get; set; } = string.Empty;
    
    public string TotalFormatted => $"${Total:N2}";
}
