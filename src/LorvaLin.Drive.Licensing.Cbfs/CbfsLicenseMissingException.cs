using System;

namespace LorvaLin.Drive.Core.Licensing;

/// <summary>
/// Wird ausgelöst, wenn kein Runtime-Schlüssel einkompiliert ist; trägt
/// <see cref="CbfsRuntimeKey.MissingMessage"/> als Meldung.
/// </summary>
public sealed class CbfsLicenseMissingException() : Exception(CbfsRuntimeKey.MissingMessage);
