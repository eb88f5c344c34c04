// Stand-in for the game's online server (the TurboNet servlets): the operators' content it answers from (server config, jam event, game events); not the real service.
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace LocalServer
{
    // The content is one folder (default: Content beside the server's program, from stubs/Server/
    // Content), read at start: config.json (the server config), jam-event.json (the current jam
    // event, which the rounds carry), game-events.json ({"events":[...]}) and tracks.json (the laps
    // of the career tracks raced with more than one, {"laps":{NAME:N}}). File URLs in them are
    // paths in the folder, served under content/events/; a game event without dates runs from the
    // start.
    public partial class GameServer
    {
        public string ContentPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Content");

        JsonObject config, jamEvent, careerLaps;
        JsonArray gameEvents;

        void LoadContent()
        {
            config = ReadContent("config.json") ?? new JsonObject { ["enabled"] = false };
            jamEvent = ReadContent("jam-event.json");
            careerLaps = ReadContent("tracks.json")?["laps"] as JsonObject;
            if (jamEvent != null) ResolveFiles(jamEvent);
            gameEvents = ReadContent("game-events.json")?["events"] as JsonArray ?? new JsonArray();
            long now = Now();
            foreach (var e in gameEvents)
            {
                var o = (JsonObject)e;
                ResolveFiles(o);
                if (o["startDate"] == null) o["startDate"] = now - (long)TimeSpan.FromDays(1).TotalMilliseconds;
                if (o["endDate"] == null) o["endDate"] = now + (long)TimeSpan.FromDays(30).TotalMilliseconds;
            }
        }

        JsonObject ReadContent(string name)
        {
            string file = Path.Combine(ContentPath, name);
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;
        }

        void ResolveFiles(JsonObject o)
        {
            var urls = o["fileUrls"] as JsonObject;
            if (urls == null) return;
            foreach (var key in new System.Collections.Generic.List<string>(((System.Collections.Generic.IDictionary<string, JsonNode>)urls).Keys))
                urls[key] = Url + "/content/" + (string)urls[key];
        }

        // getcurrentevent / getevent: the content's jam event, or none.
        JsonObject JamEvent(string id)
        {
            if (jamEvent == null || (id != null && id != Str(jamEvent, "id")))
                return new JsonObject { ["id"] = id, ["exists"] = false };
            var o = (JsonObject)jamEvent.DeepClone();
            o["exists"] = true;
            return o;
        }

        // GET content/events/...: a file of the content folder.
        Reply ContentFile(string path)
        {
            string file = Path.GetFullPath(Path.Combine(ContentPath, path.Substring("content/".Length)));
            if (!file.StartsWith(Path.GetFullPath(ContentPath)) || !File.Exists(file)) return Reply.NotFound(path);
            return Reply.Bytes(File.ReadAllBytes(file), file.EndsWith(".png") ? "image/png" : "application/octet-stream");
        }
    }
}
