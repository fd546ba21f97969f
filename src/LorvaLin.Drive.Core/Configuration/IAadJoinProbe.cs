/*
 * A single-method seam for reading the machine's AAD join state.
 */
namespace LorvaLin.Drive.Core.Configuration;

public interface IAadJoinProbe
{
    AadJoinState Query();
}
