namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Genau ein Hinweis-Ereignis des Agenten mit Id, Zeitpunkt (UTC), Art, Titel, Meldung und betroffenem Pfad.
/// </summary>
public sealed record NoticeDto(long Id, DateTime TimeUtc, string Kind, string Title, string Message, string? Path = null);
