namespace IxbeRia.Models;

/// <summary>Un échantillon des deux voies ; Time en ms.</summary>
public sealed class GraphPoint
{
    public double Time { get; set; }
    public double V1 { get; set; }
    public double V2 { get; set; }
}

/// <summary>Un enregistrement osc_1 / osc_2 téléchargé depuis la carte.</summary>
public sealed class GraphData
{
    public List<GraphPoint> Points { get; } = new();
    public string Var1Name { get; set; } = "";
    public string Var2Name { get; set; } = "";
    public double SampleTimeMs { get; set; }
}
