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
        // One lap of a placeholder: a flat height map at the scale the track editor gives new tracks.
        const int placeholderColumns = 150;
        static readonly UnityEngine.Vector2 placeholderScale = new UnityEngine.Vector2(1.33f, 0.0375f / 2f);

        // The career ghost of a placeholder rides the flat track at a steady pace, from the start
        // (Track.startExtent columns in) over as many laps as any career track has.
        const int ghostStartColumn = 82;
        const int ghostLaps = 5;
        const float ghostSpeed = 30f;
        const float ghostHeight = 1.2f;

        void RegisterTracks()
        {
            // A jam level is a raw track, as a track file of the editor.
            rawServlets["downloadlevel"] = r => Reply.Bytes(TrackFile(), "application/octet-stream");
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
                return Reply.Bytes(TrackFile(), "application/octet-stream");
            int week = int.Parse(m.Groups[1].Value);
            return Reply.Json(new JsonObject { ["name"] = "Premium week " + week, ["laps"] = 1, ["environment"] = environments[week % environments.Length] }, "premium track " + week);
        }

        static byte[] TrackFile()
        {
            var data = new TrackData { heights = new int[placeholderColumns], scale = placeholderScale, laps = 1, seed = 1 };
            using (var ms = new MemoryStream())
            {
                new TrackFormat().Save(data, ms);
                return ms.ToArray();
            }
        }

        static byte[] PackedTrack(string name)
        {
            string zip = Path.GetTempFileName();
            try
            {
                using (var output = File.Create(zip))
                using (var track = new MemoryStream(TrackFile()))
                    ZipUtil.PackFile(name + ".track", track, output);
                byte[] ghost = Ghost(name);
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
        // events and the frame. Two frames, at the start and the finish: the game moves the ghost
        // evenly between them. No player information: the game gives the ghost its career opponent.
        static byte[] Ghost(string name)
        {
            float lapLength = placeholderColumns * placeholderScale.x;
            float finishTime = ghostLaps * lapLength / ghostSpeed;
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
                    frame.position = new UnityEngine.Vector2(ghostStartColumn * placeholderScale.x + frame.timeSinceStart * ghostSpeed, ghostHeight);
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
