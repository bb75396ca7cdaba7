// ===================================================================
//  Single playlist with its tracks and timestamps.
// ===================================================================

using System;
using System.Collections.Generic;

namespace EvdaVo.HydraTION.Cosine
{
    /// <summary>
    /// Playlist with its tracks attached.
    /// </summary>
    public sealed record CosinePlaylistDetail(
        long Id,
        string PublicId,
        string Name,
        string Slug,
        bool IsPublic,
        int TrackCount,
        IReadOnlyList<CosineTrack> Tracks,
        DateTimeOffset CreatedAt = default,
        DateTimeOffset UpdatedAt = default
    );
}




// ===================================================================
//  Request bodies for create / update / add-track.
//
//  CosineUpdatePlaylistRequest: both fields are optional.
// ===================================================================

namespace EvdaVo.HydraTION.Cosine
{
    /// <summary>
    /// Name is the only required field. IsPublic stays null unless the caller sets it, so a missing
    /// visibility can be told apart from an explicit false.
    /// </summary>
    public sealed record CosineCreatePlaylistRequest(
        string Name,
        bool? IsPublic = null
    );

    /// <summary>
    /// Both fields are optional.
    /// </summary>
    public sealed record CosineUpdatePlaylistRequest(
        string? Name = null,
        bool? IsPublic = null
    );

    /// <summary>
    /// Carries only the track's identifier as a string. The playlist it is added to is not part of
    /// this body.
    /// </summary>
    public sealed record CosineAddTrackRequest(
        string TrackId
    );
}
