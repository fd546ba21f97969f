namespace ELNERIA.Licensing.Model
{
    /// <summary>
    /// Warum der Schlüssel ungültig ist.
    /// </summary>
    public enum InvalidReason
    {
        None,
        Format,
        UnknownKid,
        RevokedKid,
        BadSignature,
        TrialRuleViolated,
        LegacyFormatRetired,
        EmbeddedIntegrityViolation
    }
}
