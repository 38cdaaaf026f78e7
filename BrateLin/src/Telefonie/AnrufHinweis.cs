namespace BrateLin.Telefonie;

/// <summary>Ein Hinweis zu einem Anruf, mit der Gegenstelle, falls bekannt.</summary>
public sealed record AnrufHinweis(Guid Id, string Titel, string? Gegenstelle);
