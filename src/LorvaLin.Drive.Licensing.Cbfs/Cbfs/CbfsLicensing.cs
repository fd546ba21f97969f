using System;
using callback.CBFSConnect;
using LorvaLin.Drive.Core.Licensing;

namespace LorvaLin.Drive.Cbfs;

/// <summary>
/// Erzeugt das CBFS-Objekt mit dem eingebetteten Runtime-Schlüssel. Ohne
/// einkompilierten Schlüssel wird nichts erzeugt.
/// </summary>
public static class CbfsLicensing
{
    public static CBFS Create()
    {
        var key = CbfsRuntimeKey.Reveal() ?? throw new CbfsLicenseMissingException();
        var cbfs = new CBFS();
        try
        {
            cbfs.RuntimeLicense = key;
            return cbfs;
        }
        catch (Exception ex)
        {
            if (CbfsRuntimeKey.IsLicenseError(ex)) CbfsRuntimeKey.ReportRejected();
            cbfs.Dispose();
            throw;
        }
    }
}
