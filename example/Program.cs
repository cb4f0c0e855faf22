/*
 * Wires a console to the launcher. BuildScene gives each serialized Launch field its own
 * GameObject through reflection, nested as the launcher expects: the fill under the slider, each
 * button text under its button, and the changelog texts under changelogUI. Main reads lines on a
 * background thread and passes each one to Loom.QueueOnMainThread, so Click runs from that queue
 * while PlayerLoop.Run drives frames on the main thread.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The host's part of the launcher: builds the scene that the engine would load, sets Launch's
/// serialized fields and runs the player loop until Application.Quit. A typed line is a click:
/// StartUpdate, Skip, Retry, or BtnPointEnter / BtnPointExit and the name of a Text.
/// </summary>
public static class Program
{
    public static Launch BuildScene()
    {
        var launch = new GameObject("Launch").AddComponent<Launch>();
        Transform ui = new GameObject("UI").transform;
        // Add returns the new transform, so the inner call makes the slider first and the outer
        // one hangs the fill beneath it; retry and skip nest the same way.
        Add(launch, "progressFillImage", Add(launch, "slider", ui));
        Add(launch, "retryText", Add(launch, "retry", ui));
        Add(launch, "skipText", Add(launch, "skip", ui));
        Add(launch, "speedText", ui);
        Add(launch, "sizeText", ui);
        Add(launch, "versionText", ui);
        Transform changelogUI = Add(launch, "changelogUI", ui);
        Add(launch, "changelogVersionText", changelogUI);
        Add(launch, "updateBtnText", changelogUI);
        Add(launch, "notUpdateBtnText", changelogUI);
        Transform changelogs = new GameObject("changelogs").transform;
        changelogs.parent = changelogUI;
        Add(launch, "firstChangeLogText", changelogs);
        new GameObject("Window").AddComponent<CrossPlatformResolutionAdapter>();
        return launch;
    }

    // A GameObject named as the field, under the parent, holding the field's component.
    private static Transform Add(Launch launch, string field, Transform parent)
    {
        FieldInfo info = typeof(Launch).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
        var gameObject = new GameObject(field);
        gameObject.transform.parent = parent;
        info.SetValue(launch, gameObject.AddComponent(info.FieldType));
        return gameObject.transform;
    }

    private static void Click(Launch launch, string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only active Texts are searched and the first matching name wins; with no second word,
        // the name sought is null.
        Text text = UnityEngine.Object.FindObjectsOfType(typeof(Text)).OfType<Text>().FirstOrDefault(t => t.name == words.ElementAtOrDefault(1));
        switch (words.FirstOrDefault())
        {
            case "StartUpdate":
                launch.StartUpdate();
                break;
            case "Skip":
                launch.Skip();
                break;
            case "Retry":
                launch.Retry();
                break;
            // A hover command whose Text wasn't found falls through to the help message.
            case "BtnPointEnter" when text != null:
                launch.BtnPointEnter(text);
                break;
            case "BtnPointExit" when text != null:
                launch.BtnPointExit(text);
                break;
            default:
                Console.WriteLine("Type StartUpdate, Skip, Retry, or BtnPointEnter / BtnPointExit and the name of a Text");
                break;
        }
    }

    public static void Main()
    {
        Launch launch = BuildScene();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The copy is needed because the next ReadLine reassigns line, possibly before the
                // main thread runs the queued action.
                string typed = line;
                Loom.QueueOnMainThread(() => Click(launch, typed));
            }
        }) { IsBackground = true }.Start();
        // Returns after Application.Quit; as a background thread, the reader won't keep the
        // process open.
        PlayerLoop.Run();
    }
}
