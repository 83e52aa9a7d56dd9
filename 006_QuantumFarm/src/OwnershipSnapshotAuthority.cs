/*
 * Accepts a host's ownership snapshot only when its host session is non-empty and its version is
 * positive and newer than the last version accepted for that session.
 */
using System;

namespace QuantumFarm;

internal sealed class OwnershipSnapshotAuthority
{
    private Guid requested;
    private Guid session;
    private long revision;

    public Guid Request() => requested = Guid.NewGuid();
    public bool TryAccept(Guid responseTo, Guid hostSession, long version)
    {
        if (hostSession == Guid.Empty || version <= 0)
            return false;
        // A reply to the outstanding request adopts the host's session and resets the revision if
        // the session changed, so version 1 from a new host passes after revision 40 from an old
        // one.
        if (responseTo != Guid.Empty && responseTo == requested)
        {
            requested = Guid.Empty;
            if (session != hostSession)
                revision = 0;
            session = hostSession;
        }
        if (hostSession != session || version <= revision)
            return false;
        revision = version;
        return true;
    }
}
