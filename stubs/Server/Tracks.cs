// Stand-in for the game's online server (the content server and the downloadlevel servlet): each track or
// level the game asks for is a blank placeholder made on request, written and packed by the game's own track,
// replay and zip code (TrackFormat, Replay, ZipUtil); not the real content.
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LocalServer
{
    public partial class GameServer
    {
        // One lap of a placeholder: a flat height map at the scale the track editor gives new tracks, long enough that a
        // run on the career's fastest bike (all its pedal upgrades) takes over the 6 s under which the game keeps no time.
        const int placeholderColumns = 300;
        static readonly UnityEngine.Vector2 placeholderScale = new UnityEngine.Vector2(1.33f, 0.0375f / 2f);

        // The career ghost of a placeholder rides the flat track at a steady pace from the start
        // (Track.startExtent columns in) to the finish line, over the laps the track is raced with.
        const int ghostStartColumn = 82;
        const float ghostSpeed = 30f;
        const float ghostHeight = 1.2f;

        void RegisterTracks()
        {
            // A jam level is a raw track, as a track file of the editor.
            rawServlets["downloadlevel"] = r => Reply.Bytes(TrackFile(1), "application/octet-stream");
        }

        // GET content/tracks[/version-N]/NAME.zip: the packed track with its career ghost (under the
        // track's name and the pro tracks' NAME_pro1). GET content/premium-tracks/track-WEEK.json and
        // .track: a premium week's descriptor and raw track. Null for any other path.
        Reply Content(string path)
        {
            var m = Regex.Match(path, @"^content/tracks/(?:version-\d+/)?([^/]+)\.zip$");
            if (m.Success)
                return Reply.Bytes(PackedTrack(m.Groups[1].Value), "application/zip");
            m = Regex.Match(path, @"^content/premium-tracks/track-(\d+)\.(json|track)$");
            if (!m.Success)
                return null;
            if (m.Groups[2].Value == "track")
                return Reply.Bytes(TrackFile(1), "application/octet-stream");
            int week = int.Parse(m.Groups[1].Value);
            return Reply.Json(new JsonObject { ["name"] = "Premium week " + week, ["laps"] = 1, ["environment"] = environments[week % environments.Length] }, "premium track " + week);
        }

        static byte[] TrackFile(int laps)
        {
            var data = new TrackData { heights = new int[placeholderColumns], scale = placeholderScale, laps = laps, seed = 1 };
            using (var ms = new MemoryStream())
            {
                new TrackFormat().Save(data, ms);
                return ms.ToArray();
            }
        }

        // A career track of the content's laps (tracks.json; one lap unless listed).
        byte[] PackedTrack(string name)
        {
            int laps = (int)(Long(careerLaps, name) ?? 1);
            string zip = Path.GetTempFileName();
            try
            {
                using (var output = File.Create(zip))
                using (var track = new MemoryStream(TrackFile(laps)))
                    ZipUtil.PackFile(name + ".track", track, output);
                byte[] ghost = Ghost(name, laps);
                foreach (var entry in new[] { name + ".replay", name + "_pro1.replay" })
                {
                    if (!ZipUtil.AppendZip(entry, new MemoryStream(ghost), zip))
                        throw new IOException("Could not pack the ghost of " + name);
                }
                return File.ReadAllBytes(zip);
            }
            finally
            {
                File.Delete(zip);
            }
        }

        // A replay in the layout ReplayRecorder writes: header, sizes, frame count, then per frame no
        // events and the frame. Two frames, at the start and at the finish line, where the game's
        // track puts it: the last column of the last lap (Track.finishLinePosition). The game moves
        // the ghost evenly between them, and its time is the time that run takes. No player
        // information: the game gives the ghost its career opponent.
        static byte[] Ghost(string name, int laps)
        {
            float start = ghostStartColumn * placeholderScale.x;
            float finish = (ghostStartColumn + laps * placeholderColumns - 1) * placeholderScale.x;
            float finishTime = (finish - start) / ghostSpeed;
            var header = new Replay.Header { trackFilename = name, finishTime = finishTime, primaryScore = RaceTimeUtil.TimeToScore(finishTime) ?? 0 };
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                header.WriteHeader(writer);
                header.sizesPointer = ms.Position;
                BikeReplayFrame.WriteSizes(writer);
                header.framePointer = ms.Position;
                writer.Write((ulong)2);
                var frame = new BikeReplayFrame();
                foreach (float time in new[] { 0f, finishTime })
                {
                    frame.timeSinceStart = time;
                    frame.position = new UnityEngine.Vector2(time == 0f ? start : finish, ghostHeight);
                    frame.flags.isRearWheelContact = frame.flags.isFrontWheelContact = frame.flags.isThrottling = true;
                    writer.Write7BitEncodedInt(0);
                    frame.Write(writer);
                }
                header.WriteHeader(writer);
                writer.Flush();
                return ms.ToArray();
            }
        }
    }
}
