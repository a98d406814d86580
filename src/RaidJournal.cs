/*
 * These are plain data holders with public fields, and their collections are created at
 * construction so new instances start with none null. RaidJournal keeps named counters, seen keys,
 * start times, and a set of known strings per long key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace ValheimUnified;
internal sealed class RaidRecord { public string Kind, Prefab, Token; public long Player, VictimUser; public uint VictimId; }
internal sealed class RaidFacts { public long ActorUser; public uint ActorId; public List<string> Known=new List<string>(); public Dictionary<string,int> Items=new Dictionary<string,int>(); }
internal sealed class RaidJournal {
  public Dictionary<string,long> Counters=new Dictionary<string,long>();
  public HashSet<string> Seen=new HashSet<string>();
  public Dictionary<string,double> Started=new Dictionary<string,double>();
  public Dictionary<long,HashSet<string>> Known=new Dictionary<long,HashSet<string>>();
}
