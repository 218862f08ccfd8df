using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ElvaLio {
/// The launcher's optimizations.  A file named after an optimization's OffFile
/// in the user's Zomboid folder switches it off.  An optimization with an on switch is on
/// only while its OnFile is present as well.
public static class Optimizations {

    public const string OnText = "ON";
    public const string OffText = "OFF";
    /// Shown for an optimization that is off in this release.
    public const string ReleaseOffText = "Off in this release";

    public const string NextPlayText =
        "Changes apply the next time you press Play.";
    public const string RunningText =
        "The game is running: changes apply at the next launch. Nothing restarts.";

    public const string OnFileText =
        "Turned on in the Zedhaven launcher (Optimizations). Delete this file or switch it off "
        + "there to turn it back off.\r\n";
    public const string OffFileText =
        "Turned off in the Zedhaven launcher (Optimizations). Delete this file or switch it on "
        + "there to turn it back on.\r\n";

    public static readonly Optimization[] All = new Optimization[] {
        new Optimization("DratenorLuaWarm", "warm-up", "Join warm-up: prepares game scripts so joining is faster",
            LuaWarmSetup.OffFile, "lua-warm", true),
        new Optimization("DratenorBootFast", "boot scan", "Faster startup: skips watching every file of every installed mod",
            ClientAgentSetup.BootFast.OffFile, ClientAgentSetup.BootFast.Feature, true),
        new Optimization("DratenorZombieGate", "zombie gate", "Zombie gate: far-away zombies update less often",
            ClientAgentSetup.ZombieGate.OffFile, ClientAgentSetup.ZombieGate.Feature, true),
        new Optimization("DratenorAnimFast", "animations", "Animation speed-up: faster zombie animation lookups",
            ClientAgentSetup.AnimFast.OffFile, ClientAgentSetup.AnimFast.Feature, true),
        new Optimization("DratenorSnowFast", "snow", "Snow speed-up: cheaper snow footprints",
            ClientAgentSetup.SnowFast.OffFile, ClientAgentSetup.SnowFast.Feature, true),
        new Optimization("DratenorKahluaJit", "compiler", "Lua compiler: runs selected mod scripts as Java",
            ClientAgentSetup.KahluaJit.OffFile, ClientAgentSetup.KahluaJit.Feature, false),
        new Optimization("DratenorJavaCall", "bridge", "Java bridge: faster mod-to-game calls",
            ClientAgentSetup.JavaCall.OffFile, ClientAgentSetup.JavaCall.Feature, true),
        new Optimization("DratenorDepthCache", "depth cache", "Depth-map cache: keeps tile depth maps on disk for faster loading",
            ClientAgentSetup.DepthCache.OffFile, ClientAgentSetup.DepthCache.Feature, true),
        new Optimization("DratenorPhysicsGate", "physics", "Parked cars: skip idle physics",
            ClientAgentSetup.PhysicsGate.OffFile, ClientAgentSetup.PhysicsGate.Feature, true),
        new Optimization("DratenorLightStamp", "lightstamp", "Lighting: skip unchanged chunks",
            ClientAgentSetup.LightStamp.OffFile, ClientAgentSetup.LightStamp.Feature, true),
        new Optimization("DratenorLightChecks", "lightchecks", "Lighting: fewer light checks",
            ClientAgentSetup.LightChecks.OffFile, ClientAgentSetup.LightChecks.Feature, true),
        new Optimization("DratenorVehicleGate", "vehicles", "Cars: fewer sight and alarm checks",
            ClientAgentSetup.VehicleGate.OffFile, ClientAgentSetup.VehicleGate.Feature, true),
        new Optimization("DratenorMpEval", "mpeval", "Zombie AI on all CPU cores",
            ClientAgentSetup.MpEval.OffFile, ClientAgentSetup.MpEval.Feature, true),
        new Optimization("DratenorHordeWaits", "hordewaits", "Zombie hordes: less waiting",
            ClientAgentSetup.HordeWaits.OffFile, ClientAgentSetup.HordeWaits.Feature, true),
        new Optimization("SimLod", "far zombies", "Far zombies: lighter updates",
            ClientAgentSetup.SimLodOffFile, ClientAgentSetup.SimLodFeature, true),
        new Optimization("DratenorUiFps", "UI 30 FPS", "UI at 30 FPS: draws menus and the HUD 30 times a second instead of 60, which frees game time for zombies",
            IncrementalMods.UiFpsOffFile, "ui-fps-30", true),
        new Optimization("TextureCompression", "texture compression", "Texture compression: sets the game option on at every Play (faster texture loading)",
            IncrementalMods.TextureCompressionOffFile, "tex-compress", true),
        new Optimization("DriveNotice", "drive notice",
            "Slow drive notice: tells you when the game is on a hard or external drive",
            "dratenor-drivenotice.off", "drive-notice", true),
        new Optimization("MemoryNotice", "memory notice",
            "Memory notice: warns when your PC is short of memory or the graphics driver keeps too much",
            "dratenor-memnotice.off", "memory-notice", true)
    };

    public static Optimization Find(string name) {
        // Names compare case-sensitively; an unknown name gives null.
        foreach (Optimization o in All) if (o.Name == name) return o;
        return null;
    }

    private static bool OffExists(string zomboid, Optimization o) {
        // With no game folder there can be no switch file, so this reads as absent.
        if (string.IsNullOrEmpty(zomboid)) return false;
        string p = Path.Combine(zomboid, o.OffFile);
        return File.Exists(p) || Directory.Exists(p);
    }

    private static bool OnExists(string zomboid, Optimization o) {
        if (string.IsNullOrEmpty(zomboid)) return false;
        string p = Path.Combine(zomboid, o.OnFile);
        return File.Exists(p) || Directory.Exists(p);
    }

    /// ON unless a Zomboid-root `.off` file exists; an optimization with an `.on` switch
    /// is ON only while that switch is present too.  One that is off in this release
    /// (`ReleaseOn == false`) always reads OFF.
    public static bool IsOn(string zomboid, Optimization o) {
        // A release-off optimization reads OFF whatever switch files are present.
        if (!o.ReleaseOn) return false;
        // ON needs no .off entry and, for a switch with an OnFile, its .on entry too; either entry
        // may be a file or a folder.
        return !OffExists(zomboid, o) && !(o.OnFile != null && !OnExists(zomboid, o));
    }

    /// The user-facing state label.  An optimization that is off in this release
    /// (ReleaseOn == false) is labelled "Off in this release".
    public static string State(string zomboid, Optimization o) {
        if (!o.ReleaseOn) return ReleaseOffText;
        return IsOn(zomboid, o) ? OnText : OffText;
    }

    /// Removes the switch-off file and reports whether one existed.
    private static bool RemoveOff(string zomboid, Optimization o) {
        string p = Path.Combine(zomboid, o.OffFile);
        // A folder of this name cannot be deleted with File.Delete, so it is refused with a
        // message naming it rather than silently read as "off".
        if (Directory.Exists(p))
            throw new IOException(o.OffFile + " in the Zomboid folder is a folder; remove it by hand");
        if (!File.Exists(p)) return false;
        File.Delete(IncrementalMods.SafePath(zomboid, o.OffFile));
        return true;
    }

    /// Switches an optimization and says whether anything changed.
    /// An optimization without an on switch is toggled by the off file alone.
    /// One with an on switch is ON when .off is absent and .on is present, so ON removes
    /// .off and writes .on, and OFF removes .on.
    /// Switching one under an open game gains nothing until the next Play.
    /// Throws when the optimization is off in this release, when the game folder cannot
    /// be used or a switch file cannot be written; the caller reports that.
    public static bool Set(string zomboid, Optimization o, bool on) {
        if (!o.ReleaseOn)
            throw new InvalidOperationException(o.Name + " is off in this release and cannot be switched");
        // Every write below uses the validated path, so a relative or otherwise rejected folder
        // fails before any file is touched.
        zomboid = IncrementalMods.ValidateAbsolutePath(zomboid);
        if (o.OnFile != null) {
            string onPath = Path.Combine(zomboid, o.OnFile);
            if (on) {
                // ON first clears .off, because .off wins over .on in IsOn.
                bool changed = RemoveOff(zomboid, o);
                if (!File.Exists(onPath) && !Directory.Exists(onPath)) {
                    // The file is written under a temporary name and then moved into place, so the
                    // game never sees a half-written switch file.
                    Directory.CreateDirectory(zomboid);
                    string tmp = IncrementalMods.SafePath(zomboid,
                        ".dratenor-opt-" + Guid.NewGuid().ToString("N") + ".tmp");
                    try {
                        File.WriteAllBytes(tmp, Encoding.UTF8.GetBytes(OnFileText));
                        File.Move(tmp, IncrementalMods.SafePath(zomboid, o.OnFile));
                    } finally { if (File.Exists(tmp)) File.Delete(tmp); }
                    changed = true;
                }
                // True if either the .off removal or the .on write changed anything.
                return changed;
            } else {
                // .on must be a file; a folder of that name is refused.
                if (Directory.Exists(onPath))
                    throw new IOException(o.OnFile + " in the Zomboid folder is a folder; remove it by hand");
                // Already off: nothing to remove, so no change is reported.
                if (!File.Exists(onPath)) return false;
                File.Delete(IncrementalMods.SafePath(zomboid, o.OnFile));
                return true;
            }
        }
        // Without an on switch, ON only means there is no .off file.
        if (on) return RemoveOff(zomboid, o);

        // An existing .off entry, file or folder, already means OFF, so nothing is written.
        if (OffExists(zomboid, o)) return false;
        Directory.CreateDirectory(zomboid);
        string path = IncrementalMods.SafePath(zomboid, o.OffFile);
        string t = IncrementalMods.SafePath(zomboid, ".dratenor-opt-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            File.WriteAllBytes(t, Encoding.UTF8.GetBytes(OffFileText));
            File.Move(t, path);
        } finally { if (File.Exists(t)) File.Delete(t); }
        return true;
    }

    /// Puts every optimization back to its default: removes the `.off` files and any
    /// `.on` file, and resets the join opt-in.  Returns the `.off` files that were removed,
    /// for the confirmation line.  The first error is thrown once all were tried.
    public static string[] Reset(string zomboid) {
        List<string> changed = new List<string>();
        Exception first = null;
        // A folder can stand where a switch file belongs: name it, but keep going
        // through the rest so one stubborn entry does not leave the others switched off.

        if (string.IsNullOrEmpty(zomboid) || !Directory.Exists(zomboid)) return changed.ToArray();
        zomboid = IncrementalMods.ValidateAbsolutePath(zomboid);
        foreach (Optimization o in All) {
            try {
                // Only removed .off files are listed; removed .on files are not reported.
                if (RemoveOff(zomboid, o)) changed.Add(o.OffFile);
                // The `.on` file goes as well.
                if (o.OnFile != null && File.Exists(Path.Combine(zomboid, o.OnFile)))
                    File.Delete(IncrementalMods.SafePath(zomboid, o.OnFile));
            } catch (Exception ex) { if (first == null) first = ex; }
        }
        // The join opt-in is reset even when a switch failed, and its error counts only if none
        // came earlier.
        try { JoinProfile.ResetOptIn(zomboid); } catch (Exception ex) { if (first == null) first = ex; }
        if (first != null) throw first;
        return changed.ToArray();
    }

    /// The one status line on the Play page: each switch and its state.
    public static string PlayLine(string zomboid) {
        List<string> parts = new List<string>();
        foreach (Optimization o in All)
            parts.Add(o.Short + " " + (!o.ReleaseOn ? "off in this release"
                      : (IsOn(zomboid, o) ? "on" : "off")));
        return "Optimizations: " + string.Join(", ", parts.ToArray());
    }
}

}
