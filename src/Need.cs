/*
 * Plain data holder: a prefab and name with an amount and quality.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified;

internal sealed class Need
{
    internal string Prefab;
    internal string Name;
    internal int Amount;
    internal int Quality;
}
