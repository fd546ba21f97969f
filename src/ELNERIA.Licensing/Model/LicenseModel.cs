namespace ELNERIA.Licensing.Model
{
    /// <summary>Art der Nutzung einer Lizenz.</summary>
    public enum LicenseModel
    {
        /// <summary>
        /// Perpetual is the zero value, so an unset LicenseModel reads as Perpetual.
        /// </summary>
        Perpetual,
        Quota,
        Term,
        Subscription,
        Trial
    }
}
