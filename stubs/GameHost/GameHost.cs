// Stand-in host: plays BepInEx's and the game's part. It sets the BepInEx paths and build scenes from
// a game folder, creates WkLocPlugin as BepInEx does, then runs the game's actions read one a line
// and prints the state of what each action touched.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Febucci.UI;
using Febucci.UI.Core;
using TMPro;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WKLoc;

public sealed class GameHost
{
    private readonly Dictionary<string, GameObject> _objects = new Dictionary<string, GameObject>();
    private readonly TextWriter _out;

    public GameHost(string gameDir, TextWriter output)
    {
        _out = output;
        Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(gameDir, "BepInEx", "plugins");
        string scenes = Path.Combine(gameDir, "scenes.txt");
        if (File.Exists(scenes))
            SceneManager.SetBuildScenes(File.ReadAllLines(scenes).Where(l => l.Trim().Length > 0).ToArray());
        // The plug-in is added after Paths is set because the BaseUnityPlugin constructor in this
        // stub reads Paths.ConfigPath and Paths.PluginPath when AddComponent creates it.
        new GameObject("BepInEx_Manager").AddComponent<WkLocPlugin>();
    }

    public static void Main(string[] args)
    {
        var host = new GameHost(args[0], Console.Out);
        string line;
        while ((line = Console.In.ReadLine()) != null)
            if (!host.Run(line)) return;
        host.Run("quit");
    }

    /// <summary>Runs one action; false once the application has quit.</summary>
    public bool Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return true;
        string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = words[0], name = words.Length > 1 ? words[1] : "";
        string rest = line.Substring(verb.Length).Trim().Replace("\\n", "\n");
        string[] restParts = rest.Split('|');
        string text = (words.Length > 2 ? words[2] : "").Replace("\\n", "\n");
        string[] parts = text.Split('|');
        switch (verb)
        {
            case "scene": SceneManager.LoadScene(int.Parse(name)); PrintAll(); break;
            case "tmp": Get<TextMeshProUGUI>(name).text = text; Print(name); break;
            case "text": Get<Text>(name).text = text; Print(name); break;
            case "input": Get<InputField>(name).text = text; Print(name); break;
            case "tmpinput": Get<TMP_InputField>(name).text = text; Print(name); break;
            case "settext":
                var numbers = parts.Skip(1).Select(n => (object)float.Parse(n, CultureInfo.InvariantCulture)).ToList();
                var types = new[] { typeof(string) }.Concat(numbers.Select(n => typeof(float))).ToList();
                if (numbers.Count == 0) { types.Add(typeof(bool)); numbers.Add(true); }
                typeof(TMP_Text).GetMethod("SetText", types.ToArray()).Invoke(Get<TextMeshProUGUI>(name), new object[] { parts[0] }.Concat(numbers).ToArray());
                Print(name);
                break;
            case "spawn":
                string[] spawn = text.Split(new[] { ' ' }, 2);
                var spawned = _objects[spawn[0]] = new GameObject(spawn[0]);
                spawned.SetActive(false);
                Type kind = name == "world" ? typeof(TextMeshPro) : name == "text" ? typeof(Text) : typeof(TextMeshProUGUI);
                // As a scene file gives it: into the serialized field, not through the text setter.
                kind.GetField(kind == typeof(Text) ? "m_Text" : "m_text", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(spawned.AddComponent(kind), spawn.ElementAtOrDefault(1) ?? "");
                spawned.SetActive(true);
                Print(spawn[0]);
                break;
            case "console": Get<TextMeshProUGUI>(name, Get<CommandConsole>("CommandConsole").transform).text = text; Print(name); break;
            case "scrawl": var scrawl = Get<UT_TextScrawl>(name); Get<TextMeshProUGUI>(name); scrawl.ShowText(text); Print(name); break;
            case "typewriter": Get<TextAnimator_TMP>(name); Get<TextMeshProUGUI>(name); Get<TypewriterCore>(name).ShowText(text); Print(name); break;
            case "tanim": var animator = Get<TextAnimator_TMP>(name); Get<TextMeshProUGUI>(name); animator.text = text; Print(name); break;
            case "objective": Viewer().CreateOrUpdateObjective(restParts[0], restParts.ElementAtOrDefault(1) ?? ""); Print("ObjectiveViewer"); break;
            case "objectives": Viewer().SetTitle(rest); Print("ObjectiveViewer"); break;
            case "menu": Get<ContextMenu_Manager>("ContextMenu_Manager").ShowMenu(restParts); Print("ContextMenu_Manager"); break;
            case "osfile":
                bool first = !_objects.ContainsKey(name);
                if (first) Get<OS_File>(name).Initialize(text); else Get<OS_File>(name).SetText(text);
                Print(name);
                break;
            case "perk": Get<App_PerkPage_Card>(name).Initialize(parts[0], parts.ElementAtOrDefault(1) ?? ""); Print(name); break;
            case "buy": Get<App_PerkPage_Card>(name).BuyCard(); Print(name); break;
            case "facility": Get<App_Facility_Card>(name).Initialize(parts[0], parts.ElementAtOrDefault(1) ?? ""); Print(name); break;
            case "lock": Get<App_Facility_Card>(name).CheckLock(); Print(name); break;
            case "image": Get<Image>(name).sprite = NewSprite(text); Print(name); break;
            case "sprite": Get<SpriteRenderer>(name).sprite = NewSprite(text); Print(name); break;
            case "raw": Get<RawImage>(name).texture = NewTexture(text); Print(name); break;
            case "mesh":
                var material = new Material("_MainTex") { mainTexture = NewTexture(text) };
                Get<MeshRenderer>(name).sharedMaterials = new[] { material };
                Print(name);
                break;
            case "load":
                Resources.Register(name, NewSprite(text));
                _out.WriteLine(name + ": " + Describe(((Sprite)Resources.Load(name, typeof(Sprite))).texture));
                break;
            case "key": Input.keysDown.Add((KeyCode)Enum.Parse(typeof(KeyCode), name, true)); break;
            case "frame":
                for (int i = 0, n = name.Length > 0 ? int.Parse(name) : 1; i < n; i++) Frame();
                PrintAll();
                break;
            case "sleep":
                Thread.Sleep(int.Parse(name));
                // Unity's Time.realtimeSinceStartup is read-only and advances by itself, but here
                // only the host moves it, so "sleep 500" adds exactly 0.5 s to it as well as
                // sleeping.
                Time.realtimeSinceStartup += int.Parse(name) / 1000f;
                break;
            case "quit": Application.Quit(); return false;
            default: _out.WriteLine("unknown action: " + verb); break;
        }
        return true;
    }

    /// <summary>One frame of 1/60 s: every player-loop system's update runs once.</summary>
    private static void Frame()
    {
        // Unity measures each frame's length, but the host fixes it at 1/60 s, so timed code sees
        // 60 frames a second however much real time passes.
        Time.unscaledDeltaTime = 1f / 60f;
        Time.realtimeSinceStartup += 1f / 60f;
        RunSystem(PlayerLoop.GetCurrentPlayerLoop());
        // Keys are cleared after the loop runs, so a key from a "key" action counts as pressed
        // down during the next frame only, much as Unity's GetKeyDown reports a key for one frame.
        Input.keysDown.Clear();
    }

    private static void RunSystem(PlayerLoopSystem system)
    {
        system.updateDelegate?.Invoke();
        foreach (PlayerLoopSystem sub in system.subSystemList ?? new PlayerLoopSystem[0]) RunSystem(sub);
    }

    /// <summary>The component T on the object NAME, both made (and enabled) on first use.</summary>
    private T Get<T>(string name, Transform parent = null) where T : Component
    {
        if (!_objects.TryGetValue(name, out GameObject go))
        {
            _objects[name] = go = new GameObject(name);
            go.transform.SetParent(parent);
        }
        T c = go.GetComponent<T>();
        if (c != null) return c;
        c = go.AddComponent<T>();
        if (c is InputField input) input.textComponent = GameUi.Child<Text>(c, "Text");
        if (c is TMP_InputField tmpInput) tmpInput.textComponent = GameUi.Child<TextMeshProUGUI>(c, "Text");
        return c;
    }

    private UI_ObjectiveViewer Viewer()
    {
        bool first = !_objects.ContainsKey("ObjectiveViewer");
        var viewer = Get<UI_ObjectiveViewer>("ObjectiveViewer");
        if (first) viewer.ShowViewer();
        return viewer;
    }

    /// <summary>"TEX WxH": a new texture named TEX, filled with a pattern.</summary>
    private static Texture2D NewTexture(string spec)
    {
        string[] p = spec.Split(' ');
        string[] size = p[1].Split('x');
        var tex = new Texture2D(int.Parse(size[0]), int.Parse(size[1]), TextureFormat.RGBA32, false) { name = p[0] };
        var pixels = new byte[tex.width * tex.height * 4];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i % 4 == 3 ? 255 : i * 7);
        tex.LoadRawTextureData(pixels);
        return tex;
    }

    private static Sprite NewSprite(string spec)
    {
        Texture2D tex = NewTexture(spec);
        Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        sprite.name = tex.name;
        return sprite;
    }

    private void PrintAll()
    {
        foreach (var kv in _objects)
            if (kv.Value.transform.parent == null) Print(kv.Key);
    }

    /// <summary>One line for each text or image on the object NAME and its children.</summary>
    private void Print(string name)
    {
        foreach (Component c in _objects[name].transform.GetComponentsInChildren<Component>(true))
        {
            string state = c switch
            {
                TMP_Text t when !c.GetComponentInParent<TMP_InputField>() =>
                    $"\"{t.text}\" font={t.font?.name ?? "none"} size={t.fontSize.ToString("0.##", CultureInfo.InvariantCulture)} auto={(t.enableAutoSizing ? $"{t.fontSizeMin.ToString("0.##", CultureInfo.InvariantCulture)}-{t.fontSizeMax.ToString("0.##", CultureInfo.InvariantCulture)}" : "off")} align={t.alignment}",
                Text t when !c.GetComponentInParent<InputField>() =>
                    $"\"{t.text}\" font={t.font?.name ?? "none"} size={t.fontSize} auto={(t.resizeTextForBestFit ? $"{t.resizeTextMinSize}-{t.resizeTextMaxSize}" : "off")} align={t.alignment}",
                InputField i => $"\"{i.text}\" font={i.textComponent.font?.name ?? "none"} size={i.textComponent.fontSize} rich={i.textComponent.supportRichText}",
                TMP_InputField i => $"\"{i.text}\" font={i.textComponent.font?.name ?? "none"} size={i.textComponent.fontSize.ToString("0.##", CultureInfo.InvariantCulture)} rich={i.textComponent.richText}",
                OS_File f => $"backplate width={f.backplateWidth}",
                Image i when i.sprite => Describe(i.sprite.texture),
                SpriteRenderer s when s.sprite => Describe(s.sprite.texture),
                RawImage r when r.texture => Describe(r.texture),
                MeshRenderer m => Describe(m.sharedMaterials[0].mainTexture),
                _ => null,
            };
            if (state != null) _out.WriteLine(c.gameObject.name + ": " + state.Replace("\n", "\\n"));
        }
    }

    private static string Describe(Texture t) => t ? $"{t.name} {t.width}x{t.height}" : "none";
}
