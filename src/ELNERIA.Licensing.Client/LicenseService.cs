/*
 * Evaluates license keys for one product and keeps persistent state: the latest clock time seen
 * and per-license run counters. Evaluate gathers stored keys (when enabled) plus a direct key.
 * EvaluateCandidates verifies them against the key ring, filters them by product and binding, and
 * picks one license to report as a LicenseStatus with its counter usage. SaveKey checks a key
 * through EvaluateKey before persisting it. ConsumeRun and ImportRunCount change counters through
 * the state store's Update. Storage failures become a null or false result or an empty state
 * instead of exceptions.
 */
using ELNERIA.Licensing.Client.Storage;
using ELNERIA.Licensing.Crypto;
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing.Client;

/// <summary>
/// Combined verification + stateful handling for one product.
/// </summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>
    /// Built from the descriptor's public keys, revoked key ids and trial key id; released in
    /// Dispose.
    /// </summary>
    private readonly KeyRing _ring;
    private readonly TimeProvider _time;
    private readonly ILicenseStateStore _state;
    private readonly IMachineIdProvider _machineId;
    private readonly bool _useStoredKeys;
    /// <summary>
    /// Cache for MachineFingerprint; because it is filled with ??=, a null result (no machine GUID)
    /// is retried on every access.
    /// </summary>
    private string? _machineHash;

    public LicenseService(ProductDescriptor descriptor, LicenseServiceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        options ??= new LicenseServiceOptions();
        Descriptor = descriptor;
        _ring = new KeyRing(descriptor.PublicKeys, descriptor.RevokedKids, descriptor.TrialKid);
        _time = options.TimeProvider;
        _useStoredKeys = options.UseStoredKeys;
        // Locations are resolved only when a default store must be built, so loc is non-null
        // whenever the loc! lines below use it.
        var loc = options.KeyStore == null || options.StateStore == null
            ? LicenseLocations.For(descriptor.ProductCode)
            : null;
        KeyStore = options.KeyStore ?? new WindowsLicenseKeyStore(loc!);
        _state = options.StateStore ?? new DpapiLicenseStateStore(loc!.StateFile, descriptor.ProductCode);
        _machineId = options.MachineIdProvider ?? new RegistryMachineIdProvider();
    }

    public ProductDescriptor Descriptor { get; }
    public ILicenseKeyStore KeyStore { get; }

    /// <summary>Optional direct key (for example entered in dialog).</summary>
    public string? DirectKey { get; set; }

    /// <summary>
    /// Every time comparison in this class goes through the injected TimeProvider, in UTC.
    /// </summary>
    internal DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>Same machine value that fingerprint bindings are checked against (for
    /// showing / sending); equals MachineFingerprint.Compute(MachineGuid, product).</summary>
    public string? MachineFingerprint =>
        _machineHash ??= _machineId.GetMachineGuid() is { } g ? ELNERIA.Licensing.MachineFingerprint.Compute(g, Descriptor.ProductCode) : null;

    /// <summary>Machine value for <paramref name="productCode"/> without constructing a
    /// service: computed exactly as the client does — see <see cref="MachineFingerprint"/>.</summary>
    public static string? GetMachineFingerprint(string productCode)
    {
        // Uses the registry provider directly, so a MachineIdProvider passed in options has no
        // effect here.
        var guid = new RegistryMachineIdProvider().GetMachineGuid();
        return guid == null ? null : ELNERIA.Licensing.MachineFingerprint.Compute(guid, productCode);
    }

    /// <summary>
    /// Uses the DirectKey property as the direct key.
    /// </summary>
    public LicenseStatus Evaluate(BindingContext? binding = null) => Evaluate(binding, DirectKey);

    /// <summary>Evaluate with caller-supplied direct key.</summary>
    public LicenseStatus Evaluate(BindingContext? binding, string? directKey)
    {
        // Stored keys come first and the direct key is appended; a blank direct key is ignored.
        var candidates = new List<StoredKey>();
        if (_useStoredKeys)
        {
            candidates.AddRange(KeyStore.ReadAll());
        }

        if (!string.IsNullOrWhiteSpace(directKey))
        {
            candidates.Add(new StoredKey(LicenseScope.Direct, directKey!));
        }

        return EvaluateCandidates(candidates, binding, updateClock: true);
    }

    /// <summary>Evaluate only the supplied key (save-validation, no state / clock side
    /// effects): signature, revocation, product, binding.</summary>
    public LicenseStatus EvaluateKey(string key, BindingContext? binding = null) =>
        EvaluateCandidates([new StoredKey(LicenseScope.Direct, key)], binding, updateClock: false);

    /// <summary>
    /// Only Invalid, WrongProduct and Missing are rejected, so a correctly signed key whose state
    /// is, for example, Expired is still saved.
    /// </summary>
    public SaveKeyResult SaveKey(string key, LicenseScope scope, BindingContext? binding = null)
    {
        var check = EvaluateKey(key, binding);
        if (check.State is LicenseState.Invalid or LicenseState.WrongProduct or LicenseState.Missing)
        {
            return new SaveKeyResult(false, Messages.Format("Save_Rejected", check.Message), check);
        }

        try
        {
            KeyStore.Save(scope, key);
        }
        catch (LicenseStorageException ex)
        {
            // The key is not stored; the pre-check status is still returned with the storage error
            // text.
            return new SaveKeyResult(false, ex.Message, check);
        }

        // The success result re-runs the full Evaluate with stored keys, so it can report a
        // different chosen key and it advances the stored clock.
        return new SaveKeyResult(true, Messages.Format("Save_Done", KeyStore.Describe(scope)), Evaluate(binding));
    }

    private LicenseStatus EvaluateCandidates(IReadOnlyList<StoredKey> candidates, BindingContext? binding, bool updateClock)
    {
        var now = Now;
        var context = binding ?? BindingContext.Empty;
        // Fills MachineHash from this machine's fingerprint only when the caller left it null.
        context = context.MachineHash == null && MachineFingerprint is { } m ? context with { MachineHash = m } : context;
        // On storage failure this is an empty state, so LatestSeen is null and all counters read
        // as zero.
        LicenseStateData state = SafeRead();
        DateTimeOffset? latest = state.LatestSeen;

        // Records now as LatestSeen only when time moved forward; the lambda keeps the larger
        // value in case the stored value changed since the read. Example: stored 10:00, now 10:05
        // writes 10:05; stored 10:05, now 10:00 writes nothing.
        if (updateClock && (latest is not { } lf || now > lf) && !(latest - now > LicenseRules.ClockTolerance))
        {
            TryUpdate(d =>
            {
                d.LatestSeen = d.LatestSeen is { } cur && cur >= now ? cur : now;
                return 0;
            });
        }

        // No candidates at all yields Missing rather than Invalid.
        if (candidates.Count == 0)
        {
            return Make(LicenseState.Missing, InvalidReason.None, null, null, false, null, 0, now);
        }

        // OrderBy is stable, so candidates are sorted by the numeric order of LicenseScope and
        // keep their input order within a scope.
        var verified = candidates
            .Select(c => (Stored: c, V: LicenseVerifier.Verify(c.Key, _ring, now)))
            .OrderBy(v => v.Stored.Scope)
            .ToList();

        var valid = verified.Where(v => v.V.IsValid).ToList();
        if (valid.Count == 0)
        {
            // When nothing verifies, the error reported is the one for the first candidate after
            // sorting.
            var first = verified[0];
            return Make(LicenseState.Invalid, first.V.Error, null, first.Stored, first.V.IsLegacy, null, 0, now);
        }

        // Product codes are compared case-insensitively.
        var forProduct = valid.Where(v => string.Equals(v.V.Payload!.Product, Descriptor.ProductCode, StringComparison.OrdinalIgnoreCase)).ToList();
        if (forProduct.Count == 0)
        {
            var first = valid[0];
            return Make(LicenseState.WrongProduct, InvalidReason.None, first.V.Payload, first.Stored, first.V.IsLegacy, null, 0, now);
        }

        var applicable = forProduct.Where(v => LicenseEvaluator.MatchBinding(v.V.Payload!.Binding, context) != null).ToList();
        // If none match the binding, fall back to the full forProduct list.
        var pool = applicable.Count > 0 ? applicable : forProduct;

        Func<string?, int>? rank = Descriptor.EditionRank;
        EvaluationResult evaluation;
        StoredKey chosenSource;
        LicensePayload chosenPayload;
        bool chosenLegacy;

        // Per LicenseId, keeps the highest Revision (ties: lower scope, then earlier pool
        // position). It then prefers Valid, Notice, Expired or Grace results, then the highest
        // edition rank, then pool order. Example: A Expired rank 1 and B Valid rank 2 give B.
        if (rank != null)
        {
            var chosen = pool
                .Select((v, i) => (V: v, Index: i))
                .GroupBy(x => x.V.V.Payload!.LicenseId)
                .Select(g => g.OrderByDescending(x => x.V.V.Payload!.Revision).ThenBy(x => x.V.Stored.Scope).ThenBy(x => x.Index).First())
                .Select(x => (x.V, x.Index, Eval: EvaluateOne(x.V.V.Payload!)))
                .OrderByDescending(x => x.Eval.State is LicenseState.Valid or LicenseState.Notice or LicenseState.Expired or LicenseState.Grace)
                .ThenByDescending(x => rank(x.V.V.Payload!.Edition))
                .ThenBy(x => x.Index)
                .First();
            chosenSource = chosen.V.Stored;
            chosenPayload = chosen.V.V.Payload!;
            chosenLegacy = chosen.V.V.IsLegacy;
            evaluation = chosen.Eval;
        }
        else
        {
            // Without a rank, the license id of the first pool entry wins, and among its keys the
            // highest Revision, then the lowest scope.
            var chosenLid = pool[0].V.Payload!.LicenseId;
            var chosen = pool.Where(v => v.V.Payload!.LicenseId == chosenLid)
                .OrderByDescending(v => v.V.Payload!.Revision).ThenBy(v => v.Stored.Scope).First();
            chosenSource = chosen.Stored;
            chosenPayload = chosen.V.Payload!;
            chosenLegacy = chosen.V.IsLegacy;
            evaluation = EvaluateOne(chosenPayload);
        }

        var p = chosenPayload;
        // Usage is read from the counter keyed by license id and binding key without an option
        // code; a missing counter counts as 0.
        var used = state.Counters.GetValueOrDefault(LicenseStateData.CounterKey(p.LicenseId, evaluation.BindingKey))?.Used ?? 0;
        return Make(evaluation.State, InvalidReason.None, p, chosenSource, chosenLegacy, evaluation, used, now);

        // Captures context, now and latest from the enclosing call; LatestSeen is the value read
        // before any clock update in this call.
        EvaluationResult EvaluateOne(LicensePayload payload) =>
            LicenseEvaluator.Evaluate(new EvaluationInput
            {
                Payload = payload,
                ProductCode = Descriptor.ProductCode,
                Binding = context,
                Now = now,
                LatestSeen = latest,
                BuildDate = Descriptor.BuildDate,
                DefaultNoticeDays = Descriptor.NoticeDays,
                DefaultGraceDays = Descriptor.GraceDays
            });
    }

    /// <summary>
    /// Every status carries the product code, build date and current machine fingerprint.
    /// </summary>
    private LicenseStatus Make(
        LicenseState state,
        InvalidReason reason,
        LicensePayload? payload,
        StoredKey? source,
        bool legacy,
        EvaluationResult? evaluation,
        int used,
        DateTimeOffset now) =>
        new(this, Descriptor.ProductCode, state, reason, payload, source, legacy, evaluation, used,
            now, Descriptor.BuildDate, MachineFingerprint);

    /// <summary>Internal: meter a run on the counter for this license + binding. With
    /// <paramref name="runId"/>: re-entrant — a replayed run id does not count again and
    /// returns the recorded sequence.</summary>
    internal (bool Allowed, int Sequence, int Used)? ConsumeRun(
        Model.LicensePayload payload, string bindingKey, string? optionCode, int? total, string? runId)
    {
        // Counter key includes the option code, so each option has its own counter.
        var now = Now;
        var key = LicenseStateData.CounterKey(payload.LicenseId, bindingKey, optionCode);
        try
        {
            return _state.Update(data =>
            {
                // A stored time more than ClockTolerance ahead of now makes the whole call return
                // null without touching counters.
                if (data.LatestSeen is { } latest0 && latest0 - now > LicenseRules.ClockTolerance)
                {
                    return null; // the clock is running backward
                }

                // Only moves LatestSeen forward.
                if (data.LatestSeen is not { } cur || now > cur)
                {
                    data.LatestSeen = now;
                }

                if (!data.Counters.TryGetValue(key, out var counter))
                {
                    data.Counters[key] = counter = new RunCounter();
                }

                // A replayed run id returns its recorded sequence without incrementing, even if
                // the total is already reached.
                if (runId != null && counter.RunIds.TryGetValue(runId, out var existing))
                {
                    return ((bool, int, int)?)(true, existing, counter.Used);
                }

                // A null total means unlimited. Example: total 5 with Used 5 is denied with
                // sequence 0.
                if (total is { } t && counter.Used >= t)
                {
                    return ((bool, int, int)?)(false, 0, counter.Used);
                }

                // The sequence returned is the new Used value. Example: Used 2 becomes 3 and
                // returns (true, 3, 3).
                counter.Used++;
                if (runId != null)
                {
                    counter.RunIds[runId] = counter.Used;
                    // Keeps at most 200 run ids by dropping the one with the smallest sequence; a
                    // dropped id counts again if replayed.
                    if (counter.RunIds.Count > 200)
                    {
                        counter.RunIds.Remove(counter.RunIds.MinBy(kv => kv.Value).Key);
                    }
                }

                return ((bool, int, int)?)(true, counter.Used, counter.Used);
            });
        }
        catch (LicenseStorageException)
        {
            return null; // not writable: run counter cannot be incremented
        }
    }

    /// <summary>Legacy import: set the run counter for the combination defensively to the
    /// larger of stored / imported value (the counter never decreases — uninstall/reinstall
    /// must not start the quota over).</summary>
    public bool ImportRunCount(Guid licenseId, string bindingValue, int used)
    {
        // A negative count throws instead of being stored.
        ArgumentOutOfRangeException.ThrowIfNegative(used);
        // A GUID binding is stored in "D" format; anything else goes through domain normalization.
        // No option code is used, so this targets the same counter that EvaluateCandidates reads.
        var bindingKey = Guid.TryParse(bindingValue, out var machine)
            ? machine.ToString("D")
            : LicenseEvaluator.NormalizeDomain(bindingValue)!;
        var key = LicenseStateData.CounterKey(licenseId, bindingKey);
        try
        {
            _state.Update(data =>
            {
                if (!data.Counters.TryGetValue(key, out var counter))
                {
                    data.Counters[key] = counter = new RunCounter();
                }

                // Taking the maximum means an import can only raise the counter.
                counter.Used = Math.Max(counter.Used, used);
                return 0;
            });
            return true;
        }
        catch (LicenseStorageException)
        {
            return false;
        }
    }

    /// <summary>
    /// Read failures fall back to a fresh, empty state.
    /// </summary>
    private LicenseStateData SafeRead()
    {
        try
        {
            return _state.Read();
        }
        catch (LicenseStorageException)
        {
            return new LicenseStateData();
        }
    }

    /// <summary>
    /// Write failures are ignored, and the integer the change returns is not used.
    /// </summary>
    private void TryUpdate(Func<LicenseStateData, int> change)
    {
        try
        {
            _state.Update(change);
        }
        catch (LicenseStorageException)
        {
        }
    }

    /// <summary>
    /// Only the key ring needs disposing.
    /// </summary>
    public void Dispose() => _ring.Dispose();
}
