/*
 * Loads a recorded bike run from a binary replay file, possibly inside a zip, into memory and
 * plays it back by interpolating between stored frames and firing timed events. Header holds the
 * magic number, version, scores and the stream offsets of the sizes block, the frames and the
 * player information. LoadFromStream seeks to each of these in turn, and the sizes must be read
 * before the frames because each frame is decoded with them. In the stream, every frame is
 * preceded by the events recorded with it, and all of these are gathered into one list. LoadFrame
 * then walks a read index through the frame buffer forward or backward and plays or reverses
 * events whose time has been crossed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasania;
using Drasania.Net.OM;
using UnityEngine;

public class Replay {
    /// <summary>
    /// Stored as a ushort in the header; ReadHeader rejects anything below PhysicsControlsBody, and
    /// WriteHeader always writes CurrentVersion.
    /// </summary>
    public enum Version : int {
        FirstVersion = 0,
        PhysicsControlsBody = 1,
        DeterministicCrashes = 2,
        DustAndTrail = 3,
        Jump = 4,
        CurrentVersion = Jump,
    }

    /// <summary>
    /// -1 until a header has been read; the score properties give 0 in that case.
    /// </summary>
    public float finishTime {
        get {
            return header != null ? header.finishTime : -1f;
        }
    }

    public long primaryScore {
        get {
            return header != null ? header.primaryScore : 0;
        }
    }

    public long secondaryScore {
        get {
            return header != null ? header.secondaryScore : 0;
        }
    }

    private Replay.Header header;

    /// <summary>
    /// lastFrame and nextFrame bracket the requested time; middleFrame is the reused result blended
    /// between them and returned by every LoadFrame call.
    /// </summary>
    private BikeReplayFrame lastFrame;
    public BikeReplayFrame middleFrame;
    private BikeReplayFrame nextFrame;
    /// <summary>
    /// Index of the next buffer entry LoadFrame will take; 0 means playback has not been seeded
    /// yet.
    /// </summary>
    private int loadBufferReadIndex;
    private BikeReplayFrame[] loadBuffer;
    private bool fileOpen;

    /// <summary>
    /// Index in events of the last event played; -1 means none, and reverse playback moves it back
    /// down.
    /// </summary>
    private int lastPlayedEventIndex = -1;
    private List<ReplayEvent> events = new List<ReplayEvent>();
    private const int eventBufferSize = 10;
    /// <summary>
    /// Ten ReplayEvent objects made up front and reused by ReadEvents; once the pool is drained,
    /// further events are newly allocated, and the pool is not refilled.
    /// </summary>
    private Queue<ReplayEvent> eventBuffer = new Queue<ReplayEvent>();
    public bool areEventsEnabled = true;
    
    public ReplayEventPlayer eventPlayer;
    public PlayerInformation playerInformation;

    public Replay() {
        middleFrame = new BikeReplayFrame();
        fileOpen = false;
        loadBuffer = null;
        playerInformation = null;
        eventPlayer = new ReplayEventPlayer();

        for (int i = 0; i < eventBufferSize; i++) {
            eventBuffer.Enqueue(new ReplayEvent());
        }
        
        RestartFromBeginning();
    }

    /// <summary>
    /// Resets only playback state: the next LoadFrame reseeds from frame 0 and events play again
    /// from the first, while the loaded frames stay in memory.
    /// </summary>
    public void RestartFromBeginning() {
        loadBufferReadIndex = 0;
        middleFrame.timeSinceStart = 0;

        lastPlayedEventIndex = -1;
        eventPlayer.RestartFromBeginning();
    }

    public bool IsReadFileOpen() {
        return fileOpen;
    }

    /// <summary>
    /// Drops the frame buffer only when a file was loaded; the header and events are kept.
    /// </summary>
    public void CloseAllFiles() {
        if (fileOpen) {
            loadBuffer = null;
            fileOpen = false;
        }
    }

    public bool LoadFromZipFile(string zip, string replay) {
        using (FileStream zipStream = File.OpenRead(zip)) {
            // The unpacked size only sets the MemoryStream's starting capacity, with 4096 bytes
            // used when the size is unknown; the zip stream is rewound because the size lookup
            // moved its position.
            int initialSize = (int)ZipUtil.GetFileSize(replay + ".replay", zipStream, true);
            zipStream.Seek(0, SeekOrigin.Begin);

            if(initialSize <= 0)
                initialSize = 4096;

            Stream stream = new MemoryStream(initialSize);

            // Returns false without loading when unpacking fails; LoadFromStream rewinds the
            // MemoryStream itself, so its position after unpacking does not matter.
            if (ZipUtil.UnpackFile(replay + ".replay", zipStream, stream, 
                !DebugSettings.instance.allowTracksWithoutReplay)) {
                
                LoadFromStream(stream);
                return true;
            }
            return false;
        }
    }
    
    public void LoadFromFile(string path) {
        using (FileStream stream = File.Open(path, FileMode.Open)) {
            LoadFromStream(stream);
        }
    }

    public void LoadFromStream(Stream stream) {
        if(stream == null) {
            fileOpen = false;
            throw new Exception("Replay stream is null");
        }

        // All reads are absolute: the header sits at offset 0, and every other block is reached
        // through its header pointer.
        stream.Seek(0, SeekOrigin.Begin);
        
        BinaryReader reader = new BinaryReader(stream);
        header = Header.ReadHeader(reader);
        // Must come before ReadFrames because frame decoding uses header.sizes.
        ReadSizes(reader);

        ReadPlayerInformation(reader);
        playerInformation.RepairMissingData(); // make sure no data is missing

        // A replay with zero frames is refused, and fileOpen is left false.
        ulong frames = ReadFrames(reader);
        if (frames < 1) {
            reader.Close();
            fileOpen = false;
            throw new Exception("Replay failed to load because it has no frames");
        }

        RestartFromBeginning();
        // Negative infinity only seeds lastFrame and nextFrame with frame 0: no search step runs,
        // the blend weight is 0 because both frames are the same, and no event plays because the
        // time is not above 0.
        LoadFrame(Single.NegativeInfinity);
        fileOpen = true;
    }

    private void ReadPlayerInformation(BinaryReader reader) {
        // A pointer of 0 means the file has no player information, so defaults are used.
        if (header.playerInformationPointer == 0) {
            playerInformation = PlayerInformation.CreateDefault();
            return;
        }
        
        // if it's after the replay frames, something is wrong
        if (header.playerInformationPointer > header.framePointer) {
            playerInformation = PlayerInformation.CreateDefault();
            return;
        }
        
        reader.BaseStream.Seek(header.playerInformationPointer, SeekOrigin.Begin);
        // The information is a length-prefixed JSON string, read by BinaryReader.ReadString and
        // mapped onto PlayerInformation.
        playerInformation = ObjectMapper.MapFromJSON<PlayerInformation>(reader.ReadString());
    }

    private void ReadSizes(BinaryReader reader) {
        reader.BaseStream.Seek(header.sizesPointer, SeekOrigin.Begin);
        // sizesSize is the byte length of the block that follows; flagsSize is read only when the
        // block is longer than the five ints already read. Example: a 20-byte block stops after
        // pedalSize and leaves flagsSize at 0, while a 24-byte block also fills flagsSize.
        int sizesSize = reader.ReadInt32();
        long sizesStart = reader.BaseStream.Position;
        header.sizes.frameSize = reader.ReadInt32();
        header.sizes.wheelSize = reader.ReadInt32();
        header.sizes.dustSize = reader.ReadInt32();
        header.sizes.displacementSize = reader.ReadInt32();
        header.sizes.pedalSize = reader.ReadInt32();
        if (sizesSize > reader.BaseStream.Position - sizesStart)
            header.sizes.flagsSize = reader.ReadInt32();
        long sizesEnd = reader.BaseStream.Position - sizesStart;
        reader.BaseStream.Seek(System.Math.Min(sizesSize - sizesEnd, 0), SeekOrigin.Current);
    }

    private ulong ReadFrames(BinaryReader reader) {
        reader.BaseStream.Seek(header.framePointer, SeekOrigin.Begin);
        ulong frames = reader.ReadUInt64();

        // unreasonable pre-allocation for "infinite duration" cheats
        const int SECONDS_IN_AN_HOUR = 3600;
        // Caps the frame count at one hour of fixed updates before allocating. Example:
        // fixedDeltaTime 0.02 gives 50 Hz and a limit of 180000 frames, and a larger count throws
        // instead of allocating the array.
        float avgFixedUpdateHz = 1f / Time.fixedDeltaTime;
        ulong probeLimitToHours = (ulong)(avgFixedUpdateHz * SECONDS_IN_AN_HOUR);
        if (frames > probeLimitToHours)
            throw new Exception("Replay has too many frames (" + frames + ")");
        loadBuffer = new BikeReplayFrame[frames];
        // Events are collected anew on each load; the stream places each frame's events just
        // before the frame itself.
        events.Clear();

        for (int i = 0; i < loadBuffer.Length; i++) {
            ReadEvents(reader, events, eventBuffer);
            BikeReplayFrame frame = new BikeReplayFrame();
            frame.Read(reader, header);
            loadBuffer[i] = frame;
        }
        return frames;
    }

    public float GetReplayTimeLength() {
        // The length is the timestamp of the last frame, so the buffer must not be empty;
        // LoadFromStream refuses replays without frames.
        return loadBuffer[loadBuffer.Length - 1].timeSinceStart;
    }

    /// <summary>
    /// Forward, the search continues while the next frame is earlier than the target; backward,
    /// while it is later.
    /// </summary>
    private bool HaveNotFoundFrame(float replayTime, bool reverse) {
        return (nextFrame.timeSinceStart < replayTime && !reverse) || (nextFrame.timeSinceStart > replayTime && reverse);
    }

    public BikeReplayFrame LoadFrame(float replayTime, bool reverse = false) {
        // The first forward call after a restart uses frame 0 as both ends of the bracket and
        // moves the read index to 1.
        if (loadBufferReadIndex == 0 && !reverse) {
            lastFrame = nextFrame = loadBuffer[loadBufferReadIndex++];
        }

        if (HaveNotFoundFrame(replayTime, reverse)) {
            while (HaveNotFoundFrame(replayTime, reverse)) {
                // Each step shifts the bracket; when the index runs past either end of the buffer,
                // the loop stops with lastFrame and nextFrame on the same edge frame.
                lastFrame = nextFrame;
                
                if(!reverse && loadBufferReadIndex < loadBuffer.Length) {
                    nextFrame = loadBuffer[Mathf.Clamp(loadBufferReadIndex++, 0, loadBuffer.Length - 1)];
                }
                else if(reverse && loadBufferReadIndex >= 0) {
                    nextFrame = loadBuffer[Mathf.Clamp(loadBufferReadIndex--, 0, loadBuffer.Length - 1)];
                } else {
                    // We're out of range, leave the loop
                    break;
                }
            }
        }

        float lerpSecond;
        bool doesNotLerpStrengthInAnyway = false;

        // Equal timestamps, as at either end of the buffer, leave nothing to interpolate: the
        // blend weight is 0 and nextFrame's wheel spin is zeroed.
        if (doesNotLerpStrengthInAnyway || nextFrame.timeSinceStart == lastFrame.timeSinceStart) {
            lerpSecond = 0f;
            nextFrame.rearWheel.angularVelocity = 0;
            nextFrame.frontWheel.angularVelocity = 0;
        }
        else {
            float replaySampleDistance = nextFrame.timeSinceStart - lastFrame.timeSinceStart;
            // The blend weight is the target's fraction of the gap between the two frames.
            // Example: frames at 1.00 and 1.02 with replayTime 1.01 give 0.5.
            lerpSecond = (replayTime - lastFrame.timeSinceStart) / replaySampleDistance;
        }
        middleFrame.Lerp(lastFrame, nextFrame, lerpSecond);
        
        if (areEventsEnabled) {
            if (!reverse) {
                // Events are played in list order, and the loop stops at the first one not yet
                // reached, so events must be stored in nondecreasing time; an event at exactly
                // time 0 waits until the time passes 0.
                for (int i = lastPlayedEventIndex + 1; i < events.Count; i++) {
                    if (replayTime >= events[i].time && replayTime > 0f) {
                        eventPlayer.PlayEvent(events, i);
                        lastPlayedEventIndex = i;
                    }
                    else {
                        break;
                    }
                }
            }
            else {
                // Going backward, every played event whose time is at or after the target is
                // undone, newest first, and the index moves below it.
                for (int i = lastPlayedEventIndex; i >= 0; i--) {
                    if (replayTime <= events[i].time) {
                        eventPlayer.PlayEventReverse(events, i);
                        lastPlayedEventIndex = i - 1;
                    }
                    else {
                        break;
                    }
                }
            }

            eventPlayer.LateUpdateEvents(replayTime);
        }

        return middleFrame;
    }

    private void ReadEvents(BinaryReader reader, List<ReplayEvent> events, Queue<ReplayEvent> eventBuffer) {
        // Each frame's event record is a 7-bit encoded count, then for each event a ushort type, a
        // float time, a 7-bit encoded size and that many payload bytes.
        int eventCount = BinaryExt.Read7BitEncodedInt(reader);
        for (int i = 0; i < eventCount; i++) {
            ReplayEvent evt = null;
            if (eventBuffer.Count > 0) {
                evt = eventBuffer.Dequeue();
            }
            else {
                evt = new ReplayEvent();
            }

            evt.type = (ReplayEventType) reader.ReadUInt16();
            evt.time = reader.ReadSingle();
            evt.size = BinaryExt.Read7BitEncodedInt(reader);
            if (evt.size < 0)
                throw new Exception("Replay event has an invalid size (" + evt.size + ")");
            
            //we currently dont manage to read v0 and v1 crash begin events correctly, and we dont need to anyway ( 2016-june-01 )
            if ((evt.type != ReplayEventType.CrashBegin || header.version >= Replay.Version.DeterministicCrashes)) {
                // The payload goes into the event's existing data array, so an event without one,
                // or with one shorter than size, makes the load throw.
                if (evt.data == null || evt.size > evt.data.Length)
                    throw new Exception("Replay event has an invalid size (" + evt.size + ")");
                reader.Read(evt.data, 0, evt.size);
            }
            else {
                reader.BaseStream.Position += evt.size;
            }
            events.Add(evt);
        }
    }

    public class Wheel {
        public Vector2 pos;
        public Vector2 vel;
        public float angVel;
        public bool inContact;
        public float dustStrength;
    }

    public class Header {
        /// <summary>
        /// ReadHeader rejects any stream whose first four bytes do not hold this value.
        /// </summary>
        public const uint MagicNumber = 2982265141;

        public Version version = Version.Jump;
        public string trackFilename = string.Empty;
        public float finishTime;
        public long primaryScore;
        public long secondaryScore;
        public long sizesPointer;
        public long framePointer;
        public long playerInformationPointer;
        public Sizes sizes;

        public struct Sizes {
            public int frameSize;
            public int wheelSize;
            public int dustSize;
            public int displacementSize;
            public int pedalSize;
            public int flagsSize;
        }

        /// <summary>
        /// Reads fields in the same order WriteHeader writes them; the sizes block is not part of
        /// this and is reached through sizesPointer.
        /// </summary>
        public static Header ReadHeader(BinaryReader reader) {
            Header header = new Header();
            uint magicNumber = reader.ReadUInt32();
            if (magicNumber != MagicNumber) {
                throw new Exception(string.Format("Replay has wrong magic number: 0x{0:x}", magicNumber));
            }

            ushort version = reader.ReadUInt16();
            if (version < (int)Version.PhysicsControlsBody) {
                throw new Exception(String.Format("Replay has an incompatible version number: 0x{0:x}", version));
            }

            header.version = (Version)version;
            header.trackFilename = reader.ReadString();

            header.finishTime = reader.ReadSingle();
            header.primaryScore = reader.ReadInt64();
            header.secondaryScore = reader.ReadInt64();
            header.sizesPointer = reader.ReadInt64();
            header.framePointer = reader.ReadInt64();
            header.playerInformationPointer = reader.ReadInt64();

            return header;
        }

        public void WriteHeader(BinaryWriter fileWriter) {
            // Writes from offset 0, overwriting whatever header bytes are already there.
            fileWriter.BaseStream.Seek(0, SeekOrigin.Begin);
            fileWriter.Write(MagicNumber);
            // Writes CurrentVersion regardless of the version this object holds.
            fileWriter.Write((ushort) Version.CurrentVersion);
            fileWriter.Write(trackFilename ?? string.Empty);

            fileWriter.Write(finishTime);
            fileWriter.Write(primaryScore);
            fileWriter.Write(secondaryScore);
            fileWriter.Write(sizesPointer);
            fileWriter.Write(framePointer);
            fileWriter.Write(playerInformationPointer);
        }
    }
}
