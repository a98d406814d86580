/*
 * Keeps explored-fog cells and map pins in step between players in continuous mode, and hands
 * everything to MapExchange in on-request mode. The host keeps the world's bitmap in `explored`,
 * saves it and the pins to a JSON file, merges cells reported by peers and relays them. Clients
 * report only cells they newly explore. The Explore postfix fills `delta`, and Tick turns it into
 * "Delta" packets. Receive checks incoming packets and queues accepted cells into `paint`, which
 * Paint drains in bounded batches. Every send goes through `outgoing`, and Flush drains it under a
 * byte budget. A change of sharing mode calls Reset, which wipes all of this state.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Splatform;
using UnityEngine;

namespace ValheimUnified;

/// <summary>
/// Pin as serialized to JSON. Type holds the integer value of Minimap.PinType and is checked on the
/// receiving side.
/// </summary>
internal sealed class SharedPin { public string Name; public int Type; public float X, Y, Z; public bool Checked; }
/// <summary>
/// Layout of the saved file: Bits is the explored bitmap packed into bytes and Base64-encoded, and
/// Pins is keyed by player ID.
/// </summary>
internal sealed class MapStore { public long World; public int Size; public string Bits; public Dictionary<long,List<SharedPin>> Pins = new(); }

internal static class MapShare
{
    /// <summary>
    /// lastMode starts null, so the first EnsureMode call always runs Reset. One 8192-byte chunk
    /// carries 65536 cells.
    /// </summary>
    private static MapSharingMode? lastMode; private const int ChunkBytes=8192;
    /// <summary>
    /// `explored` exists only on the server side; clients set it to null when they initialize.
    /// `dirty` marks changes that have not been saved yet.
    /// </summary>
    private static long world; private static int size; private static BitArray? explored; private static bool dirty, initialized;
    /// <summary>
    /// The next* fields hold Time.unscaledTime deadlines, except nextFlush, which holds the time of
    /// the last Flush. `budget` is the number of bytes Flush may still send.
    /// </summary>
    private static Minimap? map; private static float nextSend, nextFlush, nextSave, nextPins, nextInit, nextBroadcast, nextFog, budget;
    private static bool acknowledged, fogDirty; private static string? lastPins, lastPinsBroadcast;
    /// <summary>
    /// Bytes per second. Refill caps the budget at twice this rate.
    /// </summary>
    internal const float HostBytesPerSecond=32768, ClientBytesPerSecond=16384;
    /// <summary>
    /// Example: current 1000, elapsed 0.5 s, rate 16384 gives 1000+8192=9192, capped at 32768. A
    /// negative elapsed time adds nothing.
    /// </summary>
    internal static float Refill(float current,float elapsed,float rate){return Math.Min(rate*2,current+Math.Max(0,elapsed)*rate);}
    /// <summary>
    /// The counter is always increased, but a log line is written at most once every 60 s. Because
    /// nextStat starts at 0, the first call logs at once.
    /// </summary>
    private static long sentCells,merged,applied; private static void Stat(ref long counter,int count){counter+=count;if(Time.unscaledTime<nextStat)return;nextStat=Time.unscaledTime+60;Plugin.Log.LogInfo($"Shared map: cells sent {sentCells}, merged by host {merged}, received from others {applied}");}
    private static float nextStat;
    /// <summary>
    /// Besides limiting paints per frame, this value also caps the cells in one Delta packet and
    /// the largest accepted map dimension in Receive.
    /// </summary>
    internal const int PaintPerFrame = 4096;
    /// <summary>
    /// Cells scanned per Tick while seeding. Receive also uses it as the maximum length of a pins
    /// JSON string.
    /// </summary>
    internal const int SeedPerFrame = 262144;
    /// <summary>
    /// `seed` holds the server's own explored and exploredOthers bits, merged into `explored` a
    /// slice at a time from seedCursor.
    /// </summary>
    private static BitArray? seed; private static int seedCursor;
    /// <summary>
    /// The path depends on `world`, so `world` must be set before Save or ServerInit uses it.
    /// </summary>
    private static string path=>Path.Combine(Plugin.RulesDir,$"map-{world}.json");
    /// <summary>
    /// Above this many fresh cells, Broadcast sends chunk bitmaps instead of a list of indices.
    /// </summary>
    internal const int MaxDeltaCells=2048;
    private static readonly HashSet<int> delta=new();
    /// <summary>
    /// Server side: maps each newly merged cell to the peer that reported it, so Broadcast does not
    /// send it back to that peer.
    /// </summary>
    private static readonly Dictionary<int,long> fresh=new();
    /// <summary>
    /// Time of each peer's last full snapshot, used to allow at most one snapshot per peer every
    /// 120 s.
    /// </summary>
    private static readonly Dictionary<long,float> snapshotAt=new();
    private static readonly Queue<KeyValuePair<long,ZPackage>> outgoing=new();
    /// <summary>
    /// On the server this is merged from every player. On a client it is replaced as a whole by the
    /// server's broadcast.
    /// </summary>
    private static Dictionary<long,List<SharedPin>> pins=new();
    /// <summary>
    /// Minimap pins added by RenderPins, kept so ClearPins can remove them again.
    /// </summary>
    private static readonly List<Minimap.PinData> renderedPins=new();

    /// <summary>
    /// The finally block clears all state even if Save throws.
    /// </summary>
    internal static void Reset()
    {
        try{ if(Network.ServerSide&&dirty)Save(); }
        finally { applied=merged=sentCells=0; nextStat=0;MapExchange.Reset();PlanetMapSharing.Reset(); lastMode=null;world=size=0;explored=null;initialized=false;acknowledged=false;nextInit=0;dirty=false;map=null;delta.Clear();outgoing.Clear();pins.Clear();ClearPins();fresh.Clear();snapshotAt.Clear();lastPinsBroadcast=null; lastPins=null;fogDirty=false;budget=0; paint.Clear();seed=null;seedCursor=0; }
    }
    /// <summary>
    /// Does nothing on clients. Example: a 2048 map is 4194304 bits, which rounds up to 524288
    /// bytes.
    /// </summary>
    internal static void Save()
    {
        if(explored is null||!Network.ServerSide)return;
        // BitArray.CopyTo packs bit 0 into the lowest bit of byte 0. Chunk decoding in Receive and
        // Blocks use the same order.
        byte[] bytes=new byte[(explored.Length+7)/8]; explored.CopyTo(bytes,0);
        AtomicFile.Write(path,JsonConvert.SerializeObject(new MapStore{World=world,Size=size,Bits=Convert.ToBase64String(bytes),Pins=pins}));dirty=false;
    }
    /// <summary>
    /// Returns early when the same world is already loaded, so it can be called for every packet.
    /// If a saved file disagrees with this world or size, it throws and leaves the file untouched.
    /// </summary>
    private static void ServerInit(int dimension)
    {
        long id=ZNet.instance.GetWorldUID(); if(id==world&&explored is not null){ if(size!=dimension)throw new InvalidOperationException("Shared map dimension mismatch");return; }
        world=id;size=dimension;explored=new BitArray(size*size);pins=new();
        if(File.Exists(path))
        {
            var s=JsonConvert.DeserializeObject<MapStore>(File.ReadAllText(path))!;
            if(s.World!=world||s.Size!=size)throw new InvalidOperationException("Saved shared map world/dimension mismatch; file retained");
            // Example: dimension 256 means 65536 bits, so exactly 8192 bytes are expected.
            byte[] bytes=Convert.FromBase64String(s.Bits);if(bytes.Length!=(size*size+7)/8)throw new InvalidOperationException("Invalid shared map data length; file retained");
            // Setting Length trims the padding bits of the last byte back to size*size.
            explored=new BitArray(bytes){Length=size*size};pins=s.Pins??new();
        }
    }
    /// <summary>
    /// Header of every message: kind, world UID, dimension, and the actor's ZDOID (ZDOID.None when
    /// there is no player). Receive reads them in this order.
    /// </summary>
    private static ZPackage Packet(string kind,Player? player,int dimension)
    {
        var p=new ZPackage();p.Write(kind);p.Write(ZNet.instance.GetWorldUID());p.Write(dimension);p.Write(player?player.GetZDOID():ZDOID.None);return p;
    }
    /// <summary>
    /// Sends the bitmap in 8192-byte chunks and skips chunks that are all zero. The offset is
    /// written in bits, so the receiver rebuilds each cell as offset+byte*8+bit.
    /// </summary>
    private static void QueueSnapshot(long target,BitArray bits,Player? actor=null)
    {
        byte[] all=new byte[(bits.Length+7)/8];bits.CopyTo(all,0);
        for(int off=0;off<all.Length;off+=ChunkBytes)
        {
            int n=Math.Min(ChunkBytes,all.Length-off);var b=new byte[n];Array.Copy(all,off,b,0,n);
            if(b.All(v=>v==0))continue;
            var p=Packet("Chunk",actor,size);p.Write(off*8);p.Write(b);Queue(target,p);
        }
    }
    /// <summary>
    /// Records a cell only in Continuous mode, only when Explore newly revealed it, and only on the
    /// local player's own Minimap. The index is row-major: y*size+x.
    /// </summary>
    internal static void Add(Minimap m,int x,int y,bool changed)
    {
        if(Settings.Get<MapSharingMode>("Map","SharingMode")==MapSharingMode.Continuous&&changed&&ReferenceEquals(m,Minimap.instance)&&Player.m_localPlayer)delta.Add(y*m.m_textureSize+x);
    }
    internal static void AddIndex(int index){delta.Add(index);}

    /// <summary>
    /// Any change of mode wipes every piece of state through Reset, so the handshake starts over.
    /// </summary>
    private static MapSharingMode EnsureMode()
    {
        var mode=Settings.Get<MapSharingMode>("Map","SharingMode");
        if(lastMode!=mode){Reset();lastMode=mode;}
        return mode;
    }

    /// <summary>
    /// Flush runs first each frame. The server broadcasts fresh cells once per second and saves at
    /// most every 30 s while dirty. The rest needs a local player and a generated fog texture.
    /// </summary>
    internal static void Tick()
    {
        if(!ZNet.instance||ZRoutedRpc.instance==null)return;
        if(EnsureMode()==MapSharingMode.OnRequest){MapExchange.Tick();return;}
        Flush();
        if(Network.ServerSide&&Time.unscaledTime>=nextBroadcast){nextBroadcast=Time.unscaledTime+1;Broadcast();}
        if(Network.ServerSide&&dirty&&Time.unscaledTime>=nextSave){nextSave=Time.unscaledTime+30;Save();}
        Player me=Player.m_localPlayer;Minimap? m=Minimap.instance;if(!Util.Local(me)||!m||!m.m_hasGenerated||!m.m_fogTexture||m.m_explored is null)return;
        PlanetMapSharing.Tick(m);
        // Turning pin sharing off removes the pins already shown.
        if(!Settings.Get<bool>("Map","SharePins")&&renderedPins.Count>0)ClearPins();
        // Runs on a new Minimap instance or after Reset. The server loads its store, while clients
        // drop `explored`, since they keep no bitmap of their own.
        if(!ReferenceEquals(map,m)||!initialized)
        {
            map=m;size=m.m_textureSize;world=ZNet.instance.GetWorldUID();initialized=true;delta.Clear();
            if(Network.ServerSide)ServerInit(size);else explored=null;
            acknowledged=false;nextInit=0;seed=null;paint.Clear();
        }
        if(fogDirty&&Time.unscaledTime>=nextFog){nextFog=Time.unscaledTime+1;fogDirty=false;m.m_fogTexture.Apply();}
        // The handshake is retried every 10 s until acknowledged. The server builds its seed once.
        // A client sends Init and waits for Ready.
        if(!acknowledged&&Time.unscaledTime>=nextInit)
        {
            nextInit=Time.unscaledTime+10;
            if(Network.ServerSide){if(seed is null){seed=new BitArray(m.m_explored);seed.Or(m.m_exploredOthers);seedCursor=0;}}
            else Network.Send(Network.Server,"VU_Map",Packet("Init",me,size));
        }
        // Example: a 2048 map has 4194304 cells, so seeding takes 16 ticks at 262144 cells each.
        // Cells the saved store knows but this map lacks are queued for painting.
        if(seed is not null&&explored is not null&&seed.Length==explored.Length)
        {
            int end=Math.Min(seed.Length,seedCursor+SeedPerFrame);
            for(int i=seedCursor;i<end;i++)
            {
                if(seed[i]&&!explored[i]){explored[i]=true;dirty=true;}
                if(explored[i]&&!m.m_explored[i])paint.Enqueue(i);
            }
            seedCursor=end;if(end>=seed.Length){seed=null;acknowledged=true;}
        }
        Paint(m);
        if(m.m_sharedMapHint)m.m_sharedMapHint.SetActive(true);
        // Sends at most PaintPerFrame cells per SendInterval. The remaining cells stay in `delta`
        // for later sends.
        if(Time.unscaledTime>=nextSend&&delta.Count>0)
        {
            nextSend=Time.unscaledTime+Settings.Get<float>("Map","SendInterval");var take=delta.Take(PaintPerFrame).ToArray();foreach(int v in take)delta.Remove(v);
            Stat(ref sentCells,take.Length);
            var p=Packet("Delta",me,size);p.Write(take.Length);foreach(int v in take)p.Write(v);Queue(Network.Server,p);
        }
        if(Settings.Get<bool>("Map","SharePins")&&Time.unscaledTime>=nextPins)
        {
            // Only saved pins with owner 0 are sent, at most 1000 of them. The list is checked
            // every 5 s and sent only when its JSON differs from the last one.
            nextPins=Time.unscaledTime+5;var current=JsonConvert.SerializeObject(m.m_pins.Where(p=>p.m_save&&p.m_ownerID==0).Take(1000).Select(p=>new SharedPin{Name=p.m_name,Type=(int)p.m_type,X=p.m_pos.x,Y=p.m_pos.y,Z=p.m_pos.z,Checked=p.m_checked}).ToList());
            if(current!=lastPins){lastPins=current;var p=Packet("Pins",me,size);p.Write(current);Queue(Network.Server,p);}
        }
    }

    /// <summary>
    /// The header is checked before anything else: the world must match and the dimension must be
    /// 256 to 4096. "Direct" kinds go to MapExchange in either mode. On the server, Network.Actor
    /// must accept the sender and supplies the player ID. A client accepts packets only from the
    /// server and only for its own map size.
    /// </summary>
    internal static void Receive(long sender,ZPackage p)
    {
        string kind=p.ReadString();long world=p.ReadLong();int dimension=p.ReadInt();ZDOID id=p.ReadZDOID();
        if(world!=ZNet.instance.GetWorldUID()||dimension<256||dimension>PaintPerFrame)return;
        EnsureMode();
        if(kind.StartsWith("Direct",StringComparison.Ordinal)){MapExchange.Receive(sender,kind,world,dimension,id,p);return;}
        if(Settings.Get<MapSharingMode>("Map","SharingMode")!=MapSharingMode.Continuous)return;
        bool server=Network.ServerSide;long playerID=0;
        if(server){if(!Network.Actor(sender,id,out _,out playerID))return;ServerInit(dimension);}
        else if(sender!=Network.Server||!map||map.m_textureSize!=dimension)return;
        // Only the first Ready counts. The client then uploads its whole local map to the server
        // as snapshot chunks.
        if(kind=="Ready"){if(!server&&!acknowledged){acknowledged=true;var own=new BitArray(map!.m_explored);own.Or(map.m_exploredOthers);QueueSnapshot(Network.Server,own,Player.m_localPlayer);Plugin.Log.LogInfo($"Shared map: host acknowledged, continuous exchange active (map {dimension})");}return;}
        // Ready is sent for every Init. The full map and pins go out at most once per 120 s per
        // peer, so the 10 s Init retries do not resend them.
        if(kind=="Init")
        {
            if(!server)return;
            Network.Send(sender,"VU_Map",Packet("Ready",null,dimension));
            if(snapshotAt.TryGetValue(sender,out float prev)&&Time.unscaledTime-prev<120f)return;
            snapshotAt[sender]=Time.unscaledTime;
            Plugin.Log.LogInfo($"Shared map: peer {sender} joined continuous exchange; sending host map");
            QueueSnapshot(sender,explored!);
            if(Settings.Get<bool>("Map","SharePins"))SendPins(sender);return;
        }
        List<int> changed=new();
        if(kind=="Delta")
        {
            // A count above 4096 drops the whole packet. Out-of-range cells are dropped one by
            // one.
            int count=p.ReadInt();if(count<0||count>PaintPerFrame)return;
            for(int i=0;i<count;i++){int cell=p.ReadInt();if(cell>=0&&cell<dimension*dimension)changed.Add(cell);}
        }
        else if(kind=="Chunk")
        {
            // Example: dimension 256 gives 65536 cells, and offset 0 with 8192 bytes covers
            // exactly 65536, so it passes.
            int offset=p.ReadInt();byte[] payload=p.ReadByteArray();if(payload.Length>ChunkBytes||offset<0||offset+payload.Length*8>dimension*dimension)return;
            for(int i=0;i<payload.Length;i++)for(int bit=0;bit<8;bit++)if((payload[i]&(1<<bit))!=0)changed.Add(offset+i*8+bit);
        }
        else if(kind=="Pins")
        {
            if(!Settings.Get<bool>("Map","SharePins"))return;
            string json=p.ReadString();
            // Caps the JSON length at 262144 characters before parsing.
            if(json.Length>SeedPerFrame)return;
            if(server)
            {
                var sourcePins=JsonConvert.DeserializeObject<List<SharedPin>>(json);
                if(sourcePins is null)return;
                // Replaces the sender's whole list, keyed by the player ID from Network.Actor
                // rather than by anything in the payload.
                pins[playerID]=sourcePins.Where(pin=>MapTransferRules.PinType(pin.Type)
                    &&!float.IsNaN(pin.X)&&!float.IsNaN(pin.Y)&&!float.IsNaN(pin.Z)&&pin.Name!=null&&pin.Name.Length<=128).Take(1000).ToList();
                string broadcast=JsonConvert.SerializeObject(pins);
                // Re-sends the pins only when the combined JSON changed. Setting `dirty` makes the
                // pins part of the next save.
                if(broadcast==lastPinsBroadcast)return;
                lastPinsBroadcast=broadcast;dirty=true;foreach(long peer in Network.Peers)SendPins(peer);RenderPins();
            }
            else {pins=JsonConvert.DeserializeObject<Dictionary<long,List<SharedPin>>>(json)!;RenderPins();}
            return;
        }
        else return;
        // Where comes before Distinct, so repeats within one packet pass the filter and are then
        // removed. If nothing new remains, the packet causes no marking, broadcast or paint.
        if(server)
        {
            changed=changed.Where(x=>!explored![x]).Distinct().ToList();
            foreach(int x in changed)explored![x]=true;
            if(changed.Count==0)return;
            dirty=true;
            Stat(ref merged,changed.Count);
            foreach(int x in changed)fresh[x]=sender;
        }
        if(!server)Stat(ref applied,changed.Count);
        // Both sides queue the accepted cells for painting.
        Apply(changed,dimension);
    }
    /// <summary>
    /// Shows offer buttons only on the large map. There are at most four, stacked upward 40 px
    /// apart, and only while MapExchange is manual and idle.
    /// </summary>
    internal static void Draw()
    {
        MapExchange.Draw();
        Minimap m = Minimap.instance;
        if(!m || m.m_mode != Minimap.MapMode.Large || !Player.m_localPlayer)return;
        if(MapExchange.Manual&&MapExchange.Idle)
        {
            Player[] candidates=MapExchange.Candidates();
            for(int i=0;i<candidates.Length&&i<4;i++)
                if(GUI.Button(new Rect(25,Screen.height-90-i*40,330,36),Lang.L("Передать карту: ")+candidates[i].GetPlayerName()))
                    MapExchange.Offer(candidates[i]);
        }
    }
    /// <summary>
    /// Only queues cells. Cells are dropped when the texture size differs or exploredOthers is
    /// missing.
    /// </summary>
    private static void Apply(IEnumerable<int> changed,int dimension)
    {
        Minimap? m=Minimap.instance;
        if(!m||m.m_textureSize!=dimension||m.m_exploredOthers is null)return;
        foreach(int cell in changed)paint.Enqueue(cell);
    }
    // Bounded paint avoids a synchronous full-map stall.
    private static void Paint(Minimap m)
    {
        // Cell i maps to x=i%dimension and y=i/dimension, the reverse of Add's index. The texture
        // itself is applied at most once per second in Tick through fogDirty.
        int dimension=m.m_textureSize,total=dimension*dimension;
        for(int n=0;n<PaintPerFrame&&paint.Count>0;n++)
        {
            int i=paint.Dequeue();if(i<0||i>=total)continue;
            if(m.ExploreOthers(i%dimension,i/dimension))fogDirty=true;
        }
    }
    /// <summary>
    /// Filled by seeding and by Apply. It may hold duplicates, which Paint handles by calling
    /// ExploreOthers again.
    /// </summary>
    private static readonly Queue<int> paint=new();
    private static void Queue(long peer,ZPackage packet)
    {
        // Packets addressed to this peer skip the queue and the budget.
        if(peer==ZNet.GetUID()){Network.Send(peer,"VU_Map",packet);return;}
        outgoing.Enqueue(new(peer,packet));
    }
    private static void Flush()
    {
        float now=Time.unscaledTime,rate=Network.ServerSide?HostBytesPerSecond:ClientBytesPerSecond;
        // Refills by the time passed since the previous Flush.
        budget=Refill(budget,now-nextFlush,rate);nextFlush=now;
        while(outgoing.Count>0)
        {
            var item=outgoing.Peek();int size=item.Value.Size();
            // The queue is strictly in order. A packet larger than the current budget holds back
            // everything behind it until the budget is full.
            if(item.Key!=ZNet.GetUID()&&size>budget&&budget<rate*2)break;
            outgoing.Dequeue();if(item.Key!=ZNet.GetUID())budget-=size;
            Network.Send(item.Key,"VU_Map",item.Value);
        }
    }
    /// <summary>
    /// Groups cells into 65536-cell blocks keyed by the first cell of each block, in ascending
    /// order. The last block is cut to the bytes that remain. Example: cell 70000 goes to start
    /// 65536, rel 4464, byte 558, bit 0.
    /// </summary>
    internal static List<KeyValuePair<int,byte[]>> Blocks(IEnumerable<int> cells,int total)
    {
        var blocks=new SortedDictionary<int,byte[]>();int chunk=ChunkBytes*8;
        foreach(int cell in cells)
        {
            if(cell<0||cell>=total)continue;
            int start=cell/chunk*chunk;
            if(!blocks.TryGetValue(start,out byte[]? bytes))blocks[start]=bytes=new byte[Math.Min(ChunkBytes,(total-start+7)/8)];
            int rel=cell-start;bytes[rel/8]|=(byte)(1<<(rel%8));
        }
        return blocks.ToList();
    }
    /// <summary>
    /// Each peer gets the fresh cells that other peers reported. Clearing `fresh` afterwards means
    /// later joiners receive these cells only through the snapshot.
    /// </summary>
    private static void Broadcast()
    {
        if(fresh.Count==0||explored is null)return;
        foreach(long peer in Network.Peers)
        {
            var changed=fresh.Where(x=>x.Value!=peer).Select(x=>x.Key).ToList();
            if(changed.Count==0)continue;
            if(changed.Count<=MaxDeltaCells)
            {
                var p=Packet("Delta",null,size);p.Write(changed.Count);foreach(int c in changed)p.Write(c);Queue(peer,p);
            }
            else foreach(var b in Blocks(changed,size*size))
            {
                var p=Packet("Chunk",null,size);p.Write(b.Key);p.Write(b.Value);Queue(peer,p);
            }
        }
        fresh.Clear();
    }
    /// <summary>
    /// Sends the whole dictionary, including the receiver's own pins. RenderPins skips those by
    /// player ID.
    /// </summary>
    private static void SendPins(long peer){var p=Packet("Pins",null,size);p.Write(JsonConvert.SerializeObject(pins));Queue(peer,p);}
    private static void ClearPins()
    {
        if(Minimap.instance)foreach(var pin in renderedPins)Minimap.instance.RemovePin(pin);
        renderedPins.Clear();
    }
    internal static Minimap.PinType Shown(Minimap? m,int type)
    {
        Minimap.PinType typed=(Minimap.PinType)type;
        // Falls back to Icon3 when the type is neither a defined PinType nor has a matching icon.
        return Enum.IsDefined(typeof(Minimap.PinType),type)||(m&&m.m_icons!=null&&m.m_icons.Any(x=>x.m_name==typed))?typed:Minimap.PinType.Icon3;
    }
    /// <summary>
    /// Redraws from scratch. Pins of other owners are added unsaved and carry the owner key.
    /// </summary>
    private static void RenderPins()
    {
        ClearPins();Minimap? m=Minimap.instance;Player? me=Player.m_localPlayer;if(!m||!me)return;
        foreach(var ownerPins in pins)
            if(ownerPins.Key!=me.GetPlayerID())
                foreach(var pin in ownerPins.Value)renderedPins.Add(m.AddPin(new Vector3(pin.X,pin.Y,pin.Z),Shown(m,pin.Type),pin.Name,false,pin.Checked,ownerPins.Key,default));
    }
}

[HarmonyPatch]
internal static class MapHooks
{
    /// <summary>
    /// __result is Explore's return value, which MapShare.Add uses to keep only newly revealed
    /// cells.
    /// </summary>
    [HarmonyPostfix,HarmonyPatch(typeof(Minimap),nameof(Minimap.Explore),new Type[]{typeof(int),typeof(int)})]
    private static void Explore(Minimap __instance,int x,int y,bool __result){Modules.Run("SharedMap",()=>MapShare.Add(__instance,x,y,__result));}
}

/// <summary>
/// Continuous is 0, so it is the enum's default value.
/// </summary>
internal enum MapSharingMode { Continuous = 0, OnRequest }
