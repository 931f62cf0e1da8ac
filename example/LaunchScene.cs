// The host's part (shared/DESIGN.md): what the Unity player and the launch scene would do. It sets the player's
// folders, builds the launch scene in code with the references a scene file would hold, runs the player loop, shows
// the screen on standard output and turns a typed ok / cancel into a click on the open message box.
//   Example [--data DIR] [--sdcard DIR] [--screen WxH] [--build VERSION]
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using L10.Engine;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the launch scene as a scene file would and drives it: the constructor wires every
/// reference, and Run steps the player loop and types answers into the message box.
/// </summary>
public class LaunchScene
{
    /// <summary>
    /// Public so a caller can check whether the patch window is showing and read its transform.
    /// </summary>
    public readonly GameObject Window;
    /// <summary>
    /// The message box and its two buttons are kept so Run can tell when the box is open and invoke
    /// the chosen button's onClick.
    /// </summary>
    readonly GameObject m_MessageBox;
    readonly Button m_OkButton;
    readonly Button m_CancelButton;

    public static void Main(string[] args)
    {
        // Arguments are read in pairs, so a trailing flag with no value is dropped and a repeated
        // flag keeps its last value: "--data a --data b --screen" gives only --data b.
        Dictionary<string, string> options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
            options[args[i]] = args[i + 1];
        string player = Path.GetFullPath("player");
        Application.persistentDataPath = options.GetValueOrDefault("--data", player + "/data");
        // The default sdcard folder is created, but a folder passed with --sdcard is used as is,
        // even if it does not exist.
        if (!options.ContainsKey("--sdcard"))
            Directory.CreateDirectory(player + "/sdcard");
        Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", options.GetValueOrDefault("--sdcard", player + "/sdcard"));
        // "--screen 1920x1080" gives width 1920 and height 1080; a value without an x throws when
        // screen[1] is read.
        string[] screen = options.GetValueOrDefault("--screen", "1280x720").Split('x');
        Screen.width = int.Parse(screen[0]);
        Screen.height = int.Parse(screen[1]);
        CClientVersion.g_VersionInfo = options.GetValueOrDefault("--build", CClientVersion.g_VersionInfo);
        new LaunchScene().Run(Console.In);
    }

    public LaunchScene()
    {
        // An empty path is left empty rather than created, so the launcher starts with no
        // persistent data folder.
        if (!string.IsNullOrEmpty(Application.persistentDataPath))
            Directory.CreateDirectory(Application.persistentDataPath);
        // Set only when still null, so a path a caller set beforehand is kept.
        Application.streamingAssetsPath ??= AppContext.BaseDirectory + "StreamingAssets";
        GameObject root = new GameObject("LaunchScene");
        // The root stays inactive while the scene is built, so no Awake or OnEnable runs before
        // Set has filled the private references; activating it at the end wakes everything at
        // once.
        root.SetActive(false);
        GameObject canvas = Child(root, "Canvas", typeof(RectTransform), typeof(Canvas));
        ((RectTransform)canvas.transform).rect = new Rect(0, 0, Screen.width * 720f / Screen.height, 720);

        Window = Child(canvas, "LaunchPatchWnd", typeof(RectTransform), typeof(CLaunchPatchWnd));
        // Hidden until the splash is done; the splash then activates it through activeWhenDone.
        Window.SetActive(false);
        CLaunchPatchWnd wnd = Window.GetComponent<CLaunchPatchWnd>();
        // Read from beside the executable; a missing file throws here.
        wnd.languageInternal = new TextAsset(File.ReadAllText(AppContext.BaseDirectory + "LanguageInternal.txt"));
        // Set writes the private field directly, as a serialized reference in a scene file would.
        Set(wnd, "m_Root", Window);
        Set(wnd, "m_PatchMessageText", Child(Window, "Message", typeof(Text)).GetComponent<Text>());

        // The message text is a Text on the box's own object, so it prints whenever the box shows.
        m_MessageBox = Child(Window, "MessageBox", typeof(CLaunchMessageBox), typeof(Text));
        m_MessageBox.SetActive(false);
        m_OkButton = Child(m_MessageBox, "OK", typeof(Button)).GetComponent<Button>();
        m_CancelButton = Child(m_MessageBox, "Cancel", typeof(Button)).GetComponent<Button>();
        CLaunchMessageBox box = m_MessageBox.GetComponent<CLaunchMessageBox>();
        Set(box, "m_MessageText", m_MessageBox.GetComponent<Text>());
        Set(box, "m_OkButton", m_OkButton);
        Set(box, "m_CancelButton", m_CancelButton);
        Set(wnd, "m_MessageBox", box);

        GameObject bar = Child(Window, "ProgressBar", typeof(CLaunchProgressBar));
        Set(bar.GetComponent<CLaunchProgressBar>(), "m_Mask", Child(bar, "Mask", typeof(Image)).GetComponent<Image>());
        Set(bar.GetComponent<CLaunchProgressBar>(), "m_ProgressText", Child(bar, "Percent", typeof(Text)).GetComponent<Text>());
        Set(wnd, "m_ProgressBar", bar.GetComponent<CLaunchProgressBar>());

        CSplash splash = Child(root, "Splash", typeof(CSplash)).GetComponent<CSplash>();
        splash.activeWhenDone = new[] { Window };
        splash.deactiveWhenDone = new GameObject[0];

        // Clears coroutines, pending Start calls and the quit flag left by an earlier scene in the
        // same process, before the activation queues this scene's behaviours.
        PlayerLoop.Reset();
        root.SetActive(true);
    }

    // Runs the player loop until the program quits, nothing is left running, or the input ends at an open message box.
    public void Run(TextReader input)
    {
        while (true)
        {
            // One frame. Its result is read only when no box is open, so an open box keeps the
            // loop going even with nothing left to run.
            bool running = PlayerLoop.Update();
            if (PlayerLoop.quit) return;
            if (m_MessageBox.activeInHierarchy)
            {
                Console.WriteLine("[ok / cancel]");
                string line = input.ReadLine();
                // Input ended while the box waits for an answer.
                if (line == null) return;
                // Any other line clicks nothing, and the prompt repeats on the next frame.
                if (line.Trim() == "ok") m_OkButton.onClick.Invoke();
                if (line.Trim() == "cancel") m_CancelButton.onClick.Invoke();
            }
            else if (!running) return;
            else Thread.Sleep(1);
        }
    }

    /// <summary>
    /// The components are created without waking; they wake when an active ancestor is activated.
    /// </summary>
    static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        GameObject go = new GameObject(name, components);
        go.transform.parent = parent.transform;
        return go;
    }

    static void Set(object target, string field, object value)
    {
        // Only private or otherwise non-public instance fields are found; a misspelt name makes
        // GetField return null and SetValue throw.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
