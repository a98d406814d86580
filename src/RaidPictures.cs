/*
 * Turns prefabs into 128-pixel sprites on demand. Get returns the cached sprite, or queues the
 * prefab and returns null. Update renders at most two queued prefabs per call and caches the
 * result, including null, so a prefab that failed is not retried until Reset. Every render shares
 * one hidden camera, light and render texture created lazily by Setup. Reset destroys them along
 * with every cached sprite and its texture.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified;
// Pictures are rendered from copies of prefabs in a private preview layer. The originals are never moved or
// reparented, network initialisation is suppressed for the copy, and scripts, particles, audio sources, joints and
// lights are stripped or disabled before the silhouette is photographed. Results are cached; objects whose scripts
// cannot all be removed get no picture.
internal static class RaidPictures {
  /// <summary>
  /// The camera and the light both cull to layer 31 only, and every transform of the copy is moved
  /// onto that layer.
  /// </summary>
  private const int Size = 128, Layer = 31, PerFrame = 2;
  private static readonly Vector3 Stage = new Vector3(0, 5000, 0);
  /// <summary>
  /// A null value means the render was attempted and produced no picture, and it still counts as
  /// done.
  /// </summary>
  private static readonly Dictionary<GameObject, Sprite> done = new Dictionary<GameObject, Sprite>();
  private static readonly List<GameObject> wanted = new List<GameObject>();
  private static Camera camera;
  private static Light light;
  private static RenderTexture target;
  internal static void Reset() {
    wanted.Clear(); foreach (Sprite value in done.Values) { if (value) { if (value.texture) UnityEngine.Object.Destroy(value.texture); UnityEngine.Object.Destroy(value); } } done.Clear();
    if (camera) UnityEngine.Object.Destroy(camera.gameObject); if (light) UnityEngine.Object.Destroy(light.gameObject);
    if (target) { target.Release(); UnityEngine.Object.Destroy(target); } camera = null; light = null; target = null;
  }
  internal static Sprite Get(GameObject prefab) {
    if (!prefab) return null;
    if (done.TryGetValue(prefab, out Sprite sprite)) return sprite;
    // The Contains check keeps each prefab queued only once, and the list is served first in,
    // first out.
    if (!wanted.Contains(prefab)) wanted.Add(prefab);
    return null; }
  internal static void Update() {
    for (int i = 0; i < PerFrame && wanted.Count > 0; i++) {
      // The prefab leaves the queue before rendering, so one that throws cannot block the prefabs
      // behind it.
      GameObject prefab = wanted[0]; wanted.RemoveAt(0); Sprite sprite = null;
      try { sprite = Render(prefab); } catch (Exception ex) { Plugin.Log.LogWarning("no icon for " + (prefab ? prefab.name : "?") + ": " + ex.Message); }
      // A prefab destroyed in the meantime is dropped instead of cached.
      if (prefab) done[prefab] = sprite;
    } }
  private static Sprite Render(GameObject prefab) {
    // The root is inactive while the copy is instantiated, so the copy's scripts do not wake
    // before Strip removes them.
    Setup(); GameObject root = new GameObject("ValheimUnified preview"); root.SetActive(false); root.transform.position = Stage;
    // The global flag is set only around Instantiate and is restored in finally even if
    // Instantiate throws.
    bool forceDisableInit = ZNetView.m_forceDisableInit; ZNetView.m_forceDisableInit = true; GameObject copy;
    // The root is destroyed here because the outer finally that normally destroys it is not yet in
    // effect.
    try { copy = UnityEngine.Object.Instantiate(prefab, root.transform, false); } catch { UnityEngine.Object.DestroyImmediate(root); throw; }
    finally { ZNetView.m_forceDisableInit = forceDisableInit; }
    try {
      // Any script left after Strip makes Render return null, and that null is cached as no
      // picture.
      Strip(copy); if (copy.GetComponentsInChildren<MonoBehaviour>(true).Length > 0) return null;
      copy.transform.localPosition = Vector3.zero; copy.transform.localRotation = Quaternion.Euler(0, 145, 0);
      foreach (Transform item in copy.GetComponentsInChildren<Transform>(true)) item.gameObject.layer = Layer;
      root.SetActive(true);
      // AlwaysAnimate plus one manual 0.1 s update poses animated models before their bounds are
      // measured.
      foreach (Animator animator in copy.GetComponentsInChildren<Animator>()) { animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; animator.Update(.1f); }
      if (!Bounds(copy, out Bounds bounds)) return null;
      // The distance fits a sphere of the bounds' radius inside the vertical field of view. With
      // FOV 25° and radius 1, the distance is 1 / sin 12.5°, about 4.62.
      float radius = Mathf.Max(.1f, bounds.extents.magnitude), distance = radius / Mathf.Sin(camera.fieldOfView * .5f * Mathf.Deg2Rad);
      camera.transform.rotation = Quaternion.Euler(12, 0, 0); camera.transform.position = bounds.center - camera.transform.forward * distance;
      // The clip planes bracket the sphere with a 50% margin; in the example above, near is about
      // 3.12 and far about 6.12.
      camera.nearClipPlane = Mathf.Max(.01f, distance - radius * 1.5f); camera.farClipPlane = distance + radius * 1.5f;
      light.transform.rotation = Quaternion.Euler(35, -30, 0); light.enabled = true;
      // The light is on only for this render and is switched off even if rendering throws.
      try { camera.Render(); } finally { light.enabled = false; }
      RenderTexture active = RenderTexture.active; Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
      // ReadPixels reads from RenderTexture.active, so the target is made active and the previous
      // one is restored afterwards.
      try { RenderTexture.active = target; texture.ReadPixels(new Rect(0, 0, Size, Size), 0, 0); texture.Apply(false, false); }
      catch { UnityEngine.Object.Destroy(texture); throw; }
      finally { RenderTexture.active = active; }
      return Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f));
    } finally { UnityEngine.Object.DestroyImmediate(root); }
  }
  /// <summary>
  /// Any script that is still required after four passes stays, and Render then gives up on that
  /// prefab.
  /// </summary>
  private static void Strip(GameObject copy) {
    // Coordinators can require one another. A few ordered passes remove requirers before requirees while
    // still removing every unrelated gameplay script.
    for (int pass = 0; pass < 4; pass++) { MonoBehaviour[] scripts = copy.GetComponentsInChildren<MonoBehaviour>(true); if (scripts.Length == 0) break;
      for (int i = scripts.Length - 1; i >= 0; i--) if (scripts[i] && CanRemove(scripts[i])) UnityEngine.Object.DestroyImmediate(scripts[i]); }
    foreach (ParticleSystem effect in copy.GetComponentsInChildren<ParticleSystem>(true)) effect.gameObject.SetActive(false);
    foreach (Light hidden in copy.GetComponentsInChildren<Light>(true)) hidden.enabled = false;
    foreach (AudioSource sound in copy.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(sound);
    foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
    // Kinematic bodies and disabled colliders keep the copy from falling or colliding while the
    // root is active.
    foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
    foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
  }
  /// <summary>
  /// A script is kept while any other MonoBehaviour on the same GameObject declares
  /// RequireComponent for its type or a base type.
  /// </summary>
  private static bool CanRemove(MonoBehaviour script) {
    foreach (MonoBehaviour other in script.GetComponents<MonoBehaviour>()) if (other && other != script)
      foreach (RequireComponent need in other.GetType().GetCustomAttributes(typeof(RequireComponent), true)) {
        Type type = script.GetType(); if (need.m_Type0 != null && need.m_Type0.IsAssignableFrom(type) || need.m_Type1 != null && need.m_Type1.IsAssignableFrom(type) || need.m_Type2 != null && need.m_Type2.IsAssignableFrom(type)) return false; }
    return true;
  }
  /// <summary>
  /// Combines the bounds of enabled, non-particle renderers. A size whose squared length is under
  /// 0.0001, about 0.01 across, counts as no bounds.
  /// </summary>
  private static bool Bounds(GameObject copy, out Bounds bounds) {
    bounds = default(Bounds); bool found = false;
    foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>())
      if (renderer.enabled && !(renderer is ParticleSystemRenderer)) { if (!found) bounds = renderer.bounds; else bounds.Encapsulate(renderer.bounds); found = true; }
    return found && bounds.size.sqrMagnitude > .0001f;
  }
  /// <summary>
  /// Runs once until Reset. The camera stays disabled so it renders only on explicit Render calls,
  /// and the transparent clear colour leaves the background at alpha 0.
  /// </summary>
  private static void Setup() {
    if (camera) return;
    GameObject camObj = new GameObject("ValheimUnified preview camera") { hideFlags = HideFlags.HideAndDontSave };
    UnityEngine.Object.DontDestroyOnLoad(camObj);
    target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave, antiAliasing = 4 };
    camera = camObj.AddComponent<Camera>(); camera.enabled = false; camera.cullingMask = 1 << Layer;
    camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(0, 0, 0, 0);
    camera.fieldOfView = 25; camera.allowHDR = false; camera.allowMSAA = true; camera.targetTexture = target;
    GameObject lightObj = new GameObject("ValheimUnified preview light") { hideFlags = HideFlags.HideAndDontSave };
    UnityEngine.Object.DontDestroyOnLoad(lightObj); light = lightObj.AddComponent<Light>();
    light.type = LightType.Directional; light.intensity = 1.3f; light.cullingMask = 1 << Layer; light.enabled = false;
  }
}
