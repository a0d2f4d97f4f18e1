namespace Calvefen.Engine;

/// <summary>A find result. Boxes are view space (origin top-left), maybe several for a run that wraps lines.</summary>
public sealed record SearchHit(int Page, IReadOnlyList<VRect> Boxes, string Context);
