/*
 * Keeps each track's review decision as database rows keyed by session, track and slot, opening a
 * fresh context from the injected factory for every call and disposing it before returning.
 * Single-slot writers (SetPendingForDownload, SetDecision, Put) all go through Write, which finds
 * or creates the row inside a serializable transaction, stamps the change time from the clock,
 * then lets the caller's callback overwrite fields. SetRows replaces both slots of one track in
 * one save, and Remove deletes one slot directly. Session and track names always pass through
 * AudioRemoval.LockKey before being stored or matched, so readers and writers use the same keys.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Durable per-track review state: which take, if any, the user decided on,
/// and when.
///
/// Every state is scoped to its analysis SESSION.
/// </summary>
public sealed class TrackStateStore
{
    private readonly Func<DownloaderDbContext> _newDb;
    /// <summary>
    /// Source of change timestamps; it defaults to the system clock, so a test can pass a fixed
    /// TimeProvider to get predictable StateChangedAt values.
    /// </summary>
    private readonly TimeProvider _time;

    /// <param name="newDb">
    /// Injected rather than constructed. A fresh context per call, held only
    /// for this call.
    /// </param>
    public TrackStateStore(Func<DownloaderDbContext> newDb, TimeProvider? time = null)
    {
        _newDb = newDb;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The decision for one TRACK of one SESSION slot, or null — a missing row is
    /// the source default, not a loss.</summary>
    public SessionTrackState? Find(string sessionName, string trackBaseName, string slot = "primary")
    {
        var session = AudioRemoval.LockKey(sessionName);
        var track = AudioRemoval.LockKey(trackBaseName);
        using var db = _newDb();
        // AsNoTracking returns a detached row, so editing it changes nothing in the database and
        // updates must go through the write methods. No match yields null.
        return db.SessionTrackStates.AsNoTracking().FirstOrDefault(s =>
            s.SessionName == session && s.TrackBaseName == track && s.Slot == slot);
    }

    /// <summary>Every decision one SESSION has made, for the client's rebuild.</summary>
    public IReadOnlyList<SessionTrackState> ForSession(string sessionName)
    {
        var session = AudioRemoval.LockKey(sessionName);
        using var db = _newDb();
        return db.SessionTrackStates.AsNoTracking().Where(s => s.SessionName == session).ToList();
    }

    /// <summary>Records that one slot's download is underway under one attempt.</summary>
    public void SetPendingForDownload(string sessionName, string trackBaseName, string attemptId,
        string slot = "primary", string? relativePath = null)
    {
        // An attempt id is required because this is the only single-slot writer that sets one;
        // SetDecision and Put both clear AttemptId to null.
        ArgumentException.ThrowIfNullOrEmpty(attemptId);
        Write(sessionName, trackBaseName, slot, row =>
        {
            row.ReviewState = "pending";
            row.DecidedAt = null;
            row.RelativePath = relativePath;
            row.AttemptId = attemptId;
        });
    }

    public void SetDecision(string sessionName, string trackBaseName, string reviewState,
        string? relativePath, string slot = "primary")
    {
        if (!TrackReviewState.All.Contains(reviewState))
            throw new ArgumentOutOfRangeException(nameof(reviewState), reviewState, null);
        Write(sessionName, trackBaseName, slot, row =>
        {
            row.ReviewState = reviewState;
            // Write stamps StateChangedAt before it runs this callback, so the decision time
            // equals the change time of this same write.
            row.DecidedAt = row.StateChangedAt;
            row.RelativePath = relativePath;
            row.AttemptId = null;
        });
    }

    /// <summary>Full row, including original time.</summary>
    public void Put(string sessionName, string trackBaseName, string slot, string reviewState,
        DateTimeOffset? decidedAt, string? relativePath, DateTimeOffset? changedAt = null)
    {
        if (!TrackReviewState.All.Contains(reviewState))
            throw new ArgumentOutOfRangeException(nameof(reviewState), reviewState, null);
        Write(sessionName, trackBaseName, slot, row =>
        {
            row.ReviewState = reviewState;
            row.DecidedAt = decidedAt;
            row.RelativePath = relativePath;
            row.AttemptId = null;
            // This runs after Write's clock stamp, so a supplied changedAt replaces it. Without
            // one, the row gets the current time, so a restored old decision keeps its decidedAt
            // but gets a new change time.
            if (changedAt is { } timestamp)
                row.StateChangedAt = timestamp;
        });
    }

    /// <summary>One request, no primary-before-alternative intermediate.</summary>
    internal void SetRows(string sessionName, string trackBaseName,
        SessionTrackState? primary, SessionTrackState? alternative)
    {
        var session = AudioRemoval.LockKey(sessionName);
        var track = AudioRemoval.LockKey(trackBaseName);
        using var db = _newDb();
        using var transaction = db.Database.BeginTransaction(IsolationLevel.Serializable);
        // Both slots are visited on every call. A null state deletes that slot's row if one
        // exists, and a non-null state creates or overwrites it. The slot names are fixed here, so
        // no TrackSlot check is made.
        foreach (var (slot, state) in new[]
                 {
                     ("primary", primary),
                     ("alternative", alternative),
                 })
        {
            var row = db.SessionTrackStates.FirstOrDefault(s =>
                s.SessionName == session && s.TrackBaseName == track && s.Slot == slot);
            if (state is null) { if (row is not null) db.SessionTrackStates.Remove(row); continue; }
            if (row is null)
                db.SessionTrackStates.Add(row = new SessionTrackState
                {
                    SessionName = session, TrackBaseName = track, Slot = slot,
                    ReviewState = state.ReviewState,
                });
            // Every field, including StateChangedAt and AttemptId, is copied from the given state
            // rather than taken from the clock, so the caller's timestamps survive.
            row.ReviewState = state.ReviewState;
            row.DecidedAt = state.DecidedAt;
            row.RelativePath = state.RelativePath;
            row.AttemptId = state.AttemptId;
            row.StateChangedAt = state.StateChangedAt;
        }
        // One SaveChanges inside the transaction applies both slot changes together. If it throws,
        // the transaction is disposed uncommitted and neither slot changes.
        db.SaveChanges();
        transaction.Commit();
    }

    public void Remove(string sessionName, string trackBaseName, string slot)
    {
        var session = AudioRemoval.LockKey(sessionName);
        var track = AudioRemoval.LockKey(trackBaseName);
        using var db = _newDb();
        // ExecuteDelete runs directly against the database without SaveChanges. A missing row
        // deletes nothing and does not throw. The slot is not checked against TrackSlot.All.
        db.SessionTrackStates
            .Where(s => s.SessionName == session && s.TrackBaseName == track && s.Slot == slot)
            .ExecuteDelete();
    }

    // Primary/alternative survive as separately addressable rows.
    private void Write(string sessionName, string trackBaseName, string slot,
        Action<SessionTrackState> change)
    {
        if (!TrackSlot.All.Contains(slot)) throw new ArgumentOutOfRangeException(nameof(slot), slot, null);
        var session = AudioRemoval.LockKey(sessionName);
        var track = AudioRemoval.LockKey(trackBaseName);
        using var db = _newDb();
        // The lookup and any insert share one serializable transaction, so find-or-create acts as
        // one unit. If SaveChanges fails, the uncommitted transaction is rolled back when it is
        // disposed.
        using var transaction = db.Database.BeginTransaction(
            IsolationLevel.Serializable);
        var row = db.SessionTrackStates.FirstOrDefault(s =>
            s.SessionName == session && s.TrackBaseName == track && s.Slot == slot);
        if (row is null)
        {
            // A new row starts as pending, and the callback may overwrite that.
            row = new SessionTrackState
            {
                SessionName = session, TrackBaseName = track, Slot = slot,
                ReviewState = "pending",
            };
            db.SessionTrackStates.Add(row);
        }
        // This is stamped before change runs so that callbacks can read it or override it, as
        // SetDecision and Put do.
        row.StateChangedAt = _time.GetUtcNow();
        change(row);
        db.SaveChanges();
        transaction.Commit();
    }
}
