namespace FlowIn.Models;

/// <summary>Tipo de marcação de ponto.</summary>
public enum MarkingType
{
    Entrada,
    Saida
}
