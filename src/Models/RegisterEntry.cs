using System.ComponentModel;

namespace IxbeRia.Models;

/// <summary>Une ligne de la table des registres.</summary>
public sealed class RegisterEntry : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Number { get; set; }
    public string Name { get; set; } = "";

    string _value = "";
    /// <summary>Notifie la grille quand la carte confirme une nouvelle valeur.</summary>
    public string Value
    {
        get => _value;
        set { _value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); }
    }
}
