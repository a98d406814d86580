/*
 * Data for a cargo trip: public fields hold the trip's identity, origin, destination and members,
 * and internal fields track its progress at runtime. Object ids and positions are stored as plain
 * numbers and rebuilt as ZDOID and Vector3 values on every read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUnified {
    /// <summary>
    /// State for an in-progress cargo trip: the trip every member shares, and the
    /// per-member record under that.
    /// </summary>
    internal sealed class CargoTrip {
        public string Token, Reason;
        public bool Dungeon, AllItems;
        public float SX, SY, SZ; // origin
        public long ActorUser, SourceUser;
        public uint ActorId, SourceId;
        public float X, Y, Z; // destination
        public List<CargoMember> Members = new List<CargoMember>();
        /// <summary>
        /// Each read builds a new ZDOID from the stored user and id halves.
        /// </summary>
        internal ZDOID Actor => new ZDOID(ActorUser, ActorId);
        internal ZDOID Source => new ZDOID(SourceUser, SourceId);
        internal Vector3 Destination => new Vector3(X, Y, Z);
        internal Vector3 Origin => new Vector3(SX, SY, SZ);
        internal float Started, LastSend;
        internal long Peer;
        internal bool Arrived;
        internal Player Player;
        /// <summary>
        /// A set, so an object recorded twice is stored once.
        /// </summary>
        internal readonly HashSet<ZDOID> Moved = new HashSet<ZDOID>();
        internal bool Sent;
    }

    internal sealed class CargoMember {
        public long User;
        public uint Id;
        public float X, Y, Z;
        public bool Cart, Follow;
        /// <summary>
        /// Same split as the trip's ids: User and Id together form the member's ZDOID.
        /// </summary>
        internal ZDOID UID => new ZDOID(User, Id);
        internal Vector3 Position => new Vector3(X, Y, Z);
    }
}
