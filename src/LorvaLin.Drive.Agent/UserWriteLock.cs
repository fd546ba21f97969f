using System.Security.AccessControl;
using System.Security.Principal;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Schreibsperre je Windows-Konto als globaler Mutex, dessen DACL nur dem Konto und SYSTEM
/// Zugriff gibt. Genau ein Exemplar hält die Sperre; weitere warten im Hintergrund, bis sie frei wird.
/// </summary>
internal sealed class UserWriteLock : IDisposable
{
    /// <summary>
    /// In the Global namespace all sessions of one account share the lock, and the SID keeps
    /// accounts apart.
    /// </summary>
    public static string NameFor(SecurityIdentifier user)
        => "Global\\LorvaLin.Drive.Schreibsperre." + user.Value;

    private static readonly SecurityIdentifier LocalSystem =
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

    private readonly string _name;
    private readonly SecurityIdentifier _user;
    private readonly Thread _thread;
    private readonly ManualResetEvent _stop = new(false);
    private readonly ManualResetEventSlim _decided = new(false);
    private volatile bool _owner;

    /// <param name="name">Lokaler Mutexname (Test) oder globaler (Agent, <see cref="NameFor"/>)</param>
    /// <param name="user">Inhaber; mit DACL auf dem Mutex (Vollzugriff Inhaber und SYSTEM)</param>
    public UserWriteLock(string name, SecurityIdentifier user)
    {
        _name = name;
        _user = user;
        _thread = new Thread(Run) { IsBackground = true, Name = "LorvaLin.Drive Schreibsperre" };
        _thread.Start();
        // This blocks until Run has decided the first attempt, so IsOwner is set once the
        // constructor returns.
        _decided.Wait();
    }

    /// <summary>Schreibsperre des angemeldeten Benutzers.</summary>
    public static UserWriteLock ForCurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new UserWriteLock(NameFor(identity.User!), identity.User!);
    }

    /// <summary>True, wenn dieses Exemplar die Schreibsperre hält.</summary>
    public bool IsOwner => _owner;

    /// <summary>True, wenn der vorherige Inhaber den Mutex ohne Freigabe hinterlassen hat.</summary>
    public bool WasAbandoned { get; private set; }

    /// <summary>Meldung, warum der Mutex nicht verwendet werden konnte.</summary>
    public string? Problem { get; private set; }

    /// <summary>Ausgelöst, wenn die Sperre nach einem belegten Anlauf frei wird.</summary>
    public event Action? Acquired;

    private void Run()
    {
        Mutex? mutex = null;
        try
        {
            try
            {
                // Anlegen mit DACL; ein bereits vorhandenes Objekt wird nur akzeptiert, wenn es
                // dem Konto oder SYSTEM gehört.
                var security = new MutexSecurity();
                security.AddAccessRule(new MutexAccessRule(
                    _user, MutexRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new MutexAccessRule(
                    LocalSystem, MutexRights.FullControl, AccessControlType.Allow));
                // The DACL applies only when the object is created here. For an existing one, the
                // owner check below decides.
                mutex = MutexAcl.Create(initiallyOwned: false, name: _name, out var createdNew, security);
                if (!createdNew && mutex.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
                    && owner != _user && owner != LocalSystem)
                {
                    // Ein Objekt, das einem anderen Konto gehört, gilt nicht als eigene Sperre.
                    Problem = "Die Schreibsperre " + _name + " gehört einem anderen Konto ("
                        + owner.Value + "); sie wird nicht verwendet.";
                    mutex.Dispose();
                    mutex = null;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
            {
                Problem = "Die Schreibsperre " + _name + " kann nicht angelegt bzw. geöffnet werden: " + ex.Message;
                mutex?.Dispose();
                mutex = null;
            }

            if (mutex is null)
            {
                // Without a usable mutex the instance acts as owner, and the thread only waits for
                // Dispose.
                _owner = true; // ohne nutzbaren Mutex: weiterlaufen wie als Inhaber
                _decided.Set();
                _stop.WaitOne();
                return;
            }

            // A zero timeout makes this only a probe, so the constructor never waits for another
            // holder.
            _owner = TryTake(mutex, 0);
            _decided.Set();

            if (!_owner)
            {
                int signaled;
                try
                {
                    // Index 0 is the mutex and 1 is the stop event. When both are set, WaitAny
                    // reports the lower index, so the mutex wins.
                    signaled = WaitHandle.WaitAny([mutex, _stop]);
                }
                catch (AbandonedMutexException)
                {
                    // Inhaber hat ohne Freigabe beendet: der Mutex gehört jetzt diesem Thread.
                    WasAbandoned = true;
                    signaled = 0;
                }

                // Nothing was acquired, so there is nothing to release. The finally block still
                // disposes.
                if (signaled != 0) return; // Stop vor dem Erwerb

                _owner = true;
                // This runs on the background thread and only after a blocked first attempt.
                // Handler exceptions are swallowed so this thread still releases the mutex on
                // Dispose.
                try { Acquired?.Invoke(); } catch (Exception) { }
            }

            _stop.WaitOne();

            // Freigeben im selben Thread wie der Erwerb (Mutex gehört zum Thread).
            mutex.ReleaseMutex();
        }
        finally
        {
            mutex?.Dispose();
            // This is set here too, so the constructor returns even if Run throws before deciding.
            _decided.Set();
        }
    }

    private bool TryTake(Mutex mutex, int timeoutMs)
    {
        try
        {
            return mutex.WaitOne(timeoutMs);
        }
        catch (AbandonedMutexException)
        {
            // Der vorherige Inhaber hat ohne Freigabe beendet: der Mutex ist damit erworben.
            WasAbandoned = true;
            return true;
        }
    }

    public void Dispose()
    {
        _stop.Set();
        // This waits at most 5 s for the thread to release the mutex.
        _thread.Join(TimeSpan.FromSeconds(5));
        _stop.Dispose();
        _decided.Dispose();
    }
}
