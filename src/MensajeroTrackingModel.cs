namespace RallaVik;

public class MensajeroTrackingModel
{
    public int VendCode { get; set; }
    public string VendName { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public double LastLatitude { get; set; }
    public double LastLongitude { get; set; }
    public int ActiveDeliveries { get; set; }
    public int MinutesStopped { get; set; }
    public string OriginUrl { get; set; } = string.Empty;
    public string FarmaciaTag { get; set; } = string.Empty;

    public string StatusText => ActiveDeliveries > 0 ? "EN RUTA" : "DISPONIBLE";
    public Color StatusColor => ActiveDeliveries > 0 ? Color.FromArgb("#3182CE") : Color.FromArgb("#38A169");
    public string ActiveDeliveriesText => $"{ActiveDeliveries} pedido(s)";
    public string StoppedText => $"{MinutesStopped} min";
    /// <summary>
    /// A courier with deliveries who has not moved for 15 minutes or more; one without deliveries
    /// may wait as long as needed.
    /// </summary>
    public bool IsStoppedAlert => ActiveDeliveries > 0 && MinutesStopped >= 15;
    public Color StoppedColor => IsStoppedAlert ? Color.FromArgb("#E53E3E") : Color.FromArgb("#2D3748");
}
