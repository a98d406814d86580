/*
 * Holds the checks used by one-off map transfers and the buffer that collects a transfer. Offers
 * are checked against peer, actor, acceptance state and expiry. Incoming chunks and pins must pass
 * strict shape rules. A MapReceipt fills a byte bitmap part by part and, once it is sealed with
 * every part and the pins present, imports set cells through a callback a bounded slice at a time.
 */
using System;
using System.Collections.Generic;

namespace ValheimUnified;

internal sealed class MapOffer
{
    internal string Id=null!,Name=null!;
    internal long From,To,PlayerID;
    internal ZDOID FromActor,ToActor;
    internal int Dimension;
    internal float Expires;
    internal bool Accepted,Pins,Ended;
    internal readonly HashSet<int> Chunks=new();
}

internal static class MapTransferRules
{
    internal const int ChunkBytes=8192;
    /// <summary>
    /// Requires 32 hex digits in Guid "N" format.
    /// </summary>
    internal static bool Token(string? token){return token!=null&&token.Length==32&&Guid.TryParseExact(token,"N",out _);}
    /// <summary>
    /// Throws outside 256 to 4096. Example: 4096 gives 16777216 bits, so 2097152 bytes.
    /// </summary>
    internal static int ByteCount(int dimension){if(dimension<256||dimension>4096)throw new ArgumentException("Недопустимый размер карты.");return(dimension*dimension+7)/8;}
    internal static bool Chunk(int dimension,int offset,byte[]? bytes)
    {
        int total=ByteCount(dimension);
        // The offset here is in bytes, aligned to 8192. Each chunk must be exactly full size, or
        // the exact remainder for the last one.
        return bytes!=null&&offset>=0&&offset<total&&offset%ChunkBytes==0&&bytes.Length==Math.Min(ChunkBytes,total-offset);
    }
    internal static bool Reply(MapOffer? offer,long peer,ZDOID actor,float now)
    {return offer!=null&&!offer.Accepted&&offer.To==peer&&offer.ToActor==actor&&now<offer.Expires;}
    internal static bool Upload(MapOffer? offer,long peer,ZDOID actor,float now)
    {return offer!=null&&offer.Accepted&&offer.From==peer&&offer.FromActor==actor&&now<offer.Expires;}
    internal static bool PinType(int type)
    {return Enum.IsDefined(typeof(Minimap.PinType),type)||(type>=0&&type<=255);}
    internal static void Pins(IEnumerable<SharedPin>? pins)
    {
        if(pins==null)throw new ArgumentException("Список меток отсутствует.");
        int n=0;
        foreach(SharedPin? pin in pins)
        {
            // Throws on the first bad pin. ++n throws on the 1001st pin. The coordinate limit is
            // ±1000000.
            if(pin==null||!PinType(pin.Type)||pin.Name==null||pin.Name.Length>128||!Finite(pin.X)||!Finite(pin.Y)||!Finite(pin.Z)||++n>1000)
                throw new ArgumentException("Неверная метка карты.");
        }
    }
    private static bool Finite(float value){return!float.IsNaN(value)&&!float.IsInfinity(value)&&Math.Abs(value)<=1000000f;}
}

internal sealed class MapReceipt
{
    internal readonly string Id;
    internal readonly long Owner;
    internal readonly int Dimension;
    internal readonly byte[] Bits;
    internal readonly bool[] Parts;
    internal List<SharedPin>? Pins;
    internal bool Sealed;
    internal int Received;
    internal int Cursor;
    internal bool FogChanged;
    /// <summary>
    /// Example: dimension 300 gives 90000 bits, which is 11250 bytes, so 2 parts.
    /// </summary>
    internal MapReceipt(string id,int dimension,long owner,bool accepted)
    {
        if(!accepted||!MapTransferRules.Token(id)||owner==0)throw new ArgumentException("Передача карты не подтверждена.");
        Id=id;Dimension=dimension;Owner=owner;Bits=new byte[MapTransferRules.ByteCount(dimension)];Parts=new bool[(Bits.Length+MapTransferRules.ChunkBytes-1)/MapTransferRules.ChunkBytes];
    }
    internal bool Complete=>Sealed&&Received==Parts.Length&&Pins!=null;
    /// <summary>
    /// Resumes at Cursor on each call. At a byte boundary, a zero byte skips up to 8 cells at once.
    /// It stops at scanBudget cells scanned or writeBudget cells written, whichever comes first.
    /// </summary>
    internal void Import(Action<int> explore,int scanBudget=65536,int writeBudget=2048)
    {
        if(!Complete)return;
        int total=Dimension*Dimension;int scanned=0,written=0;
        while(Cursor<total&&scanned<scanBudget&&written<writeBudget)
        {
            int i=Cursor,b=Bits[i/8];
            if(i%8==0&&b==0){int skip=Math.Min(8,Math.Min(scanBudget-scanned,total-Cursor));Cursor+=skip;scanned+=skip;continue;}
            Cursor++;scanned++;
            if((b&(1<<(i%8)))!=0){explore(i);written++;}
        }
    }
    internal void Add(int offset,byte[] bytes)
    {
        if(!MapTransferRules.Chunk(Dimension,offset,bytes))throw new ArgumentException("Неверная часть карты.");
        int part=offset/MapTransferRules.ChunkBytes;
        // A repeated part must match byte for byte, or it throws. Received counts only distinct
        // parts.
        if(Parts[part]){for(int i=0;i<bytes.Length;i++)if(Bits[offset+i]!=bytes[i])throw new ArgumentException("Повторная часть карты отличается.");return;}
        Buffer.BlockCopy(bytes,0,Bits,offset,bytes.Length);Parts[part]=true;Received++;
    }
    /// <summary>
    /// Validates before storing, so invalid pins leave Pins unchanged.
    /// </summary>
    internal void SetPins(List<SharedPin>? pins){MapTransferRules.Pins(pins);Pins=pins;}
}
