// Does BepInEx's part and no more: sets the loader's paths under the working directory, creates the
// plug-in on a GameObject (Awake runs), then runs the stand-in engine's frames until the plug-in
// quits the game. `--vu-smoke --vu-savepath DIR` makes the plug-in run its own checks and quit.
using BepInEx;
using UnityEngine;

Paths.SetRoot(Directory.GetCurrentDirectory());
new GameObject("BepInEx_Manager").AddComponent<ValheimUnified.Plugin>();
while (Engine.ExitCode == null)
{
    Engine.Frame();
    Thread.Sleep((int)(Engine.FrameSeconds * 1000));
}
return Engine.ExitCode.Value;
