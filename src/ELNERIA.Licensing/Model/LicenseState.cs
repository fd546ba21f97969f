/*
 * Lists every state a license check can report, from Valid to Missing.
 */
namespace ELNERIA.Licensing.Model
{
    public enum LicenseState
    {
        Valid,
        Notice,
        Grace,
        Expired,
        BuildNotCovered,
        ClockTampered,
        WrongBinding,
        WrongProduct,
        Invalid,
        Missing
    }
}
