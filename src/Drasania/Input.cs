/*
 * Maps logical action names such as "Accelerate" to lists of physical joystick buttons, and
 * answers button queries by OR-ing Unity's input over every mapped button. The mappings live in a
 * static dictionary shared by all callers. AssignButton rewrites that dictionary and mirrors each
 * assignment into PlayerPrefs under "Buttonmap:<type>:<name>", and ConfigureControls reads the
 * same keys back with per-gamepad defaults. Init lazily fills the list of joystick button names
 * given to SenseInput objects, and the methods that need it call Init first. GetAxis stands apart:
 * it reads a raw axis and rescales it past a deadzone.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasania;

namespace Drasania {
  public static class Input {
    /// <summary>
    /// Logical name to physical button names. A name can map to several buttons, and a list may be
    /// left empty after removals.
    /// </summary>
    private static Dictionary<string, List<string>> mappings = new Dictionary<string, List<string>>();
    private static List<string> targets = new List<string>();
    private static bool initialized = false;


    /// <summary>
    /// Strips the deadzone from the magnitude, stretches the rest back to 0..1 and restores the
    /// sign. For example, deadzone 0.2 and raw -0.6: the magnitude 0.6 becomes (0.6 - 0.2) / 0.8 =
    /// 0.5, scaling 1 keeps 0.5, and the result is -0.5. Any value at or below the deadzone returns
    /// 0, and scaling can raise the magnitude only up to 1.
    /// </summary>
    public static float GetAxis(string axisName, float deadzone, float scaling = 1.0f) {
      deadzone = Mathf.Clamp01(deadzone);
      var val = UnityEngine.Input.GetAxisRaw(axisName);
      float side = Mathf.Sign(val);
      float abs = Mathf.Abs(val);
      abs = Mathf.Clamp01(abs - deadzone) / (1.0f - deadzone);
      abs = Mathf.Clamp01(abs * scaling);
      return side * abs;
    }

    public static bool GetButton(string buttonName) {
      Init();
      bool a = false;
      List<string> buttonList;
      // True while any mapped button is held; an unknown name, or one whose list was cleared,
      // returns false.
      if (mappings.TryGetValue(buttonName, out buttonList)) {
        for (int i = 0; i < buttonList.Count; i++) {
          a |= UnityEngine.Input.GetButton(buttonList[i]);
        }
      }

      return a;
    }

    public static bool GetButtonUp(string buttonName) {
      Init();
      bool a = false;
      List<string> buttonList;
      // Same lookup as GetButton; true in the frame any mapped button is released.
      if (mappings.TryGetValue(buttonName, out buttonList)) {
        for (int i = 0; i < buttonList.Count; i++) {
          a |= UnityEngine.Input.GetButtonUp(buttonList[i]);
        }
      }

      return a;
    }

    private static void Init() {
      // The flag and early return keep later calls from appending the button names a second time.
      if (initialized) {
        return;
      }

      initialized = true;
      // The bound is inclusive, giving sixteen names from "Joystick Button 0" through "Joystick
      // Button 15".
      for (int i = 0; i <= 15; i++) {
        targets.Add("Joystick Button " + i);
      }
    }


    /// <summary>
    /// Each action reads its saved button from "Buttonmap:&lt;type&gt;:&lt;action&gt;", falling
    /// back to a per-gamepad default. The type name is passed on so that AssignButton writes back
    /// under the same key rather than under the currently configured type. Any type other than MFi
    /// or PS3 takes the last branch.
    /// </summary>
    public static void ConfigureControls(Config.JoystickType gamepadType) {
      string name = gamepadType.ToString();
      if (gamepadType == Config.JoystickType.MFi) {
        Input.AssignButton("Accelerate", PlayerPrefs.GetString("Buttonmap:" + name + ":Accelerate", "Joystick Button 14"), name);
        Input.AssignButton("Brake", PlayerPrefs.GetString("Buttonmap:" + name + ":Brake", "Joystick Button 13"), name);
        Input.AssignButton("UseRocket", PlayerPrefs.GetString("Buttonmap:" + name + ":UseRocket", "Joystick Button 15"), name);
        Input.AssignButton("Restart", PlayerPrefs.GetString("Buttonmap:" + name + ":Restart", "Joystick Button 12"), name);
        Input.AssignButton("Pause", PlayerPrefs.GetString("Buttonmap:" + name + ":Pause", "Joystick Button 0"), name);
      } else if (gamepadType == Config.JoystickType.PS3) {
        Input.AssignButton("Accelerate", PlayerPrefs.GetString("Buttonmap:" + name + ":Accelerate", "Joystick Button 2"), name);
        Input.AssignButton("Brake", PlayerPrefs.GetString("Buttonmap:" + name + ":Brake", "Joystick Button 3"), name);
        Input.AssignButton("UseRocket", PlayerPrefs.GetString("Buttonmap:" + name + ":UseRocket", "Joystick Button 0"), name);
        Input.AssignButton("Restart", PlayerPrefs.GetString("Buttonmap:" + name + ":Restart", "Joystick Button 1"), name);
        Input.AssignButton("Pause", PlayerPrefs.GetString("Buttonmap:" + name + ":Pause", "Joystick Button 10"), name);
      } else { //gamepadtype xbox
        Input.AssignButton("Accelerate", PlayerPrefs.GetString("Buttonmap:" + name + ":Accelerate", "Joystick Button 0"), name);
        Input.AssignButton("Brake", PlayerPrefs.GetString("Buttonmap:" + name + ":Brake", "Joystick Button 1"), name);
        Input.AssignButton("UseRocket", PlayerPrefs.GetString("Buttonmap:" + name + ":UseRocket", "Joystick Button 3"), name);
        Input.AssignButton("Restart", PlayerPrefs.GetString("Buttonmap:" + name + ":Restart", "Joystick Button 4"), name);
        Input.AssignButton("Pause", PlayerPrefs.GetString("Buttonmap:" + name + ":Pause", "Joystick Button 11"), name);
      }

      // AssignButton only sets the values; Save writes them to disk.
      PlayerPrefs.Save();
    }

    /// <summary>
    /// Each call creates a new GameObject with a SenseInput component and hands it the shared
    /// targets list and the callback.
    /// </summary>
    public static SenseInput AssignButton(string name, System.Action<string> action) {
      Init();
      GameObject senseInputGameObject = new GameObject("SenseInput - " + name);
      SenseInput senseInput = senseInputGameObject.AddComponent<SenseInput>();
      senseInput.name = name;
      senseInput.targets = targets;
      senseInput.callback = action;
      return senseInput;
    }

    /// <summary>
    /// Removes the target from every action's list; the lists stay in the dictionary even when
    /// emptied.
    /// </summary>
    public static void RemoveAssignmentsForTarget(string target) {
      Init();
      foreach (var mapping in mappings) {
        mapping.Value.RemoveAll(s => s == target);
      }
    }

    public static void RemoveAssignmentsForName(string name) {
      Init();
      if (mappings.ContainsKey(name)) {
        mappings[name].Clear();
      }
    }


    /// <summary>
    /// Order matters here. Clearing the action first leaves it with only the new target, and
    /// removing the target from all other actions keeps one physical button from driving two
    /// actions. With type null, the key uses the currently configured joystick type.
    /// </summary>
    public static void AssignButton(string name, string target, string type = null) {
      Init();
      if (type == null) {
        type = Config.instance.joystickType.ToString();
      }

      RemoveAssignmentsForName(name);
      RemoveAssignmentsForTarget(target);

      if (!mappings.ContainsKey(name)) {
        mappings[name] = new List<string>();
      }

      List<string> buttonMappings = mappings[name];
      if (!buttonMappings.Contains(target)) {
        mappings[name].Add(target);
      }

      // This sets the value but does not save it; ConfigureControls calls PlayerPrefs.Save
      // afterwards.
      PlayerPrefs.SetString("Buttonmap:" + type + ":" + name, target);
    }


  }
}
