// Stand-in for the other plug-in "local.valheim.planetprototype" (a round planet world), written
// from this plug-in's calls (GroundDistance, divingspace, PlanetDiving, sharedmap, PlanetMapContract);
// not the real plug-in. A run registers it with new GameObject().AddComponent<PlanetPlugin>() and
// may change the PlanetApi values before or after.

using System;
using BepInEx;
using UnityEngine;

namespace PlanetPrototype
{
    [BepInPlugin("local.valheim.planetprototype", "PlanetPrototype", "2.0.0")]
    public class PlanetPlugin : BaseUnityPlugin
    {
    }

    // A sphere of radius Radius centred at the origin. Callers bind the getters and methods as
    // public static members with these exact types.
    public static class PlanetApi
    {
        // Points this far below or above the surface radius still count as on the surface
        // (sea floor to high ground and flight); farther out is space, farther in is the core.
        const float Shell = 1000f;

        public static int ApiVersion => 2;

        // Settable by a run.
        public static bool Active { get; set; } = true;
        public static bool SphereMap { get; set; } = true;
        public static float Radius { get; set; } = 5000f;
        public static bool ProvidesDiving { get; set; }

        // Great-circle distance between the two points' projections on the sphere.
        public static float SurfaceDistance(Vector3 a, Vector3 b)
        {
            double la = Math.Sqrt((double)a.x * a.x + (double)a.y * a.y + (double)a.z * a.z);
            double lb = Math.Sqrt((double)b.x * b.x + (double)b.y * b.y + (double)b.z * b.z);
            // A point at the centre has no projection; the straight distance is all there is.
            if (la < 1e-6 || lb < 1e-6) return Vector3.Distance(a, b);
            double dot = (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z;
            double cx = (double)a.y * b.z - (double)a.z * b.y;
            double cy = (double)a.z * b.x - (double)a.x * b.z;
            double cz = (double)a.x * b.y - (double)a.y * b.x;
            double angle = Math.Atan2(Math.Sqrt(cx * cx + cy * cy + cz * cz), dot);
            return (float)(angle * Radius);
        }

        // Whether the point lies within the surface shell around Radius.
        public static bool OnSurface(Vector3 point)
        {
            double length = Math.Sqrt((double)point.x * point.x + (double)point.y * point.y + (double)point.z * point.z);
            return Math.Abs(length - Radius) <= Shell;
        }
    }
}
