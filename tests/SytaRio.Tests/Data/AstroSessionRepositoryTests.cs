/*
 * Exercises AstroSessionRepository against a SQLite file in a temporary folder. Sessions are
 * written with ReplaceSessionsAsync, which replaces the whole stored set, and are read back with
 * their frames. The tests check that a session left out of a replace loses its frames. They also
 * check that a per-frame inclusion set through SetInclusionAsync survives a replace that keeps the
 * session key, and that two entries sharing one key end up as one session holding the later
 * entry's frames.
 */
using SytaRio.Core.Models;
using SytaRio.Data.Repositories;
using Xunit;

namespace SytaRio.Tests.Data;

public sealed class AstroSessionRepositoryTests
{
    /// <summary>
    /// Builds one session record and its frames, all tied to a new GUID on every call. Every frame
    /// is a light frame, and FrameCount matches the number of paths given.
    /// </summary>
    private static (AstroSessionRecord, IReadOnlyList<AstroSessionFrame>) Session(string key, params string[] frames)
    {
        var id = Guid.NewGuid();
        return (new AstroSessionRecord { SessionId = id, SessionKey = key, Object = "M31", FrameType = AstroFrameType.Light, FrameCount = frames.Length },
            frames.Select(path => new AstroSessionFrame { SessionId = id, RelativePath = path, FrameType = AstroFrameType.Light, FrameTypeMatchedValue = "LIGHT" }).ToList());
    }

    [Fact]
    public async Task Sessions_round_trip_and_a_session_no_longer_produced_takes_its_frames_with_it()
    {
        using var temp = new TempFolder();
        var database = temp.Combine("catalog.db");
        var repository = new AstroSessionRepository();

        await repository.ReplaceSessionsAsync(database, [Session("m31-ha", "a.fits", "b.fits"), Session("m31-oiii", "c.fits")]);
        var sessions = await repository.GetSessionsAsync(database);
        var ha = Assert.Single(sessions, s => s.SessionKey == "m31-ha");
        Assert.Equal("M31", ha.Object);
        await repository.SetInclusionAsync(database, ha.SessionId, "b.fits", AstroSessionInclusion.Rejected);
        var frames = await repository.GetFramesAsync(database, ha.SessionId);
        Assert.Equal(AstroSessionInclusion.Rejected, Assert.Single(frames, f => f.RelativePath == "b.fits").Inclusion);

        var oiii = sessions.Single(s => s.SessionKey == "m31-oiii");
        // This replace omits m31-oiii. Its id was captured beforehand so its frames can still be
        // queried after the session is gone.
        await repository.ReplaceSessionsAsync(database, [Session("m31-ha", "a.fits", "b.fits")]);

        Assert.Equal(["m31-ha"], (await repository.GetSessionsAsync(database)).Select(s => s.SessionKey));
        Assert.Empty(await repository.GetFramesAsync(database, oiii.SessionId));
    }

    [Theory]
    [InlineData(AstroSessionInclusion.Keep)]
    [InlineData(AstroSessionInclusion.Reject)]
    public async Task A_choice_the_user_made_survives_grouping_the_sessions_again(AstroSessionInclusion choice)
    {
        using var temp = new TempFolder();
        var database = temp.Combine("catalog.db");
        var repository = new AstroSessionRepository();
        await repository.ReplaceSessionsAsync(database, [Session("m31-ha", "a.fits", "b.fits")]);
        var sessionId = Assert.Single(await repository.GetSessionsAsync(database)).SessionId;
        await repository.SetInclusionAsync(database, sessionId, "b.fits", choice);

        // Session makes a new GUID on each call, so the incoming record carries a different
        // SessionId for the same key. The stored id is therefore read again below instead of being
        // reused.
        await repository.ReplaceSessionsAsync(database, [Session("m31-ha", "a.fits", "b.fits")]);

        sessionId = Assert.Single(await repository.GetSessionsAsync(database)).SessionId;
        var frames = await repository.GetFramesAsync(database, sessionId);
        Assert.Equal(choice, Assert.Single(frames, f => f.RelativePath == "b.fits").Inclusion);
        // A frame the user never touched stays Automatic.
        Assert.Equal(AstroSessionInclusion.Automatic, Assert.Single(frames, f => f.RelativePath == "a.fits").Inclusion);
    }

    [Fact]
    public async Task Two_entries_with_one_key_are_stored_as_one_session_with_the_later_frames()
    {
        using var temp = new TempFolder();
        var database = temp.Combine("catalog.db");
        var repository = new AstroSessionRepository();

        await repository.ReplaceSessionsAsync(database, [Session("m31-ha", "a.fits"), Session("m31-ha", "b.fits")]);

        var session = Assert.Single(await repository.GetSessionsAsync(database));
        var frame = Assert.Single(await repository.GetFramesAsync(database, session.SessionId));
        Assert.Equal("b.fits", frame.RelativePath);
    }
}
