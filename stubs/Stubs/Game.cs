// Stand-in for the game's own classes that the plug-in's hooks name. Each does its screen's part with
// plain UI texts; parameter names are the ones the hooks bind (s, title, desc).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameUi
{
    /// <summary>A child object named name under parent, with a component of type T.</summary>
    public static T Child<T>(Component parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.AddComponent<T>();
    }
}

public class UI_ObjectiveViewer : MonoBehaviour
{
    public TMP_Text title;
    private readonly Dictionary<string, TMP_Text> _objectives = new Dictionary<string, TMP_Text>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { title = GameUi.Child<TextMeshProUGUI>(this, "Title"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowViewer() { gameObject.SetActive(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTitle(string s) { title.text = s; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateOrUpdateObjective(string title, string desc)
    {
        if (!_objectives.TryGetValue(title, out TMP_Text text))
            _objectives[title] = text = GameUi.Child<TextMeshProUGUI>(this, "Objective" + _objectives.Count);
        text.text = title + "\n" + desc;
    }
}

public class ContextMenu_Manager : MonoBehaviour
{
    public Transform contextMenu;

    private void Awake() { contextMenu = GameUi.Child<Transform>(this, "ContextMenu"); }

    /// <summary>Fills one option text a string, hiding the ones left over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMenu(string[] options)
    {
        for (int i = 0; i < options.Length; i++)
        {
            Transform option = i < contextMenu.children.Count ? contextMenu.children[i] : GameUi.Child<TextMeshProUGUI>(contextMenu, "Option" + i).transform;
            option.gameObject.SetActive(true);
            option.GetComponent<TMP_Text>().text = options[i];
        }
        for (int i = options.Length; i < contextMenu.children.Count; i++) contextMenu.children[i].gameObject.SetActive(false);
    }
}

public class OS_File : MonoBehaviour
{
    public InputField nameText;
    public Image nameTextBackplate;
    public float backplateWidth;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(string s)
    {
        nameTextBackplate = GameUi.Child<Image>(this, "Backplate");
        nameText = GameUi.Child<InputField>(this, "Name");
        nameText.textComponent = GameUi.Child<Text>(nameText, "Text");
        SetText(s);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string s)
    {
        nameText.text = s;
        ResetBackerWidth();
    }

    /// <summary>Sizes the backplate to the name: 10 units a character and a 20-unit margin.</summary>
    public void ResetBackerWidth() { backplateWidth = 20 + 10 * nameText.text.Length; }
}

public class App_PerkPage_Card : MonoBehaviour
{
    public TMP_Text title, description, buttonText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(string title, string desc)
    {
        if (this.title == null)
        {
            this.title = GameUi.Child<TextMeshProUGUI>(this, "Title");
            description = GameUi.Child<TextMeshProUGUI>(this, "Description");
            buttonText = GameUi.Child<TextMeshProUGUI>(this, "Button");
        }
        this.title.text = title;
        description.text = desc;
        buttonText.text = "BUY";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyCard() { buttonText.text = "PURCHASED"; }
}

public class App_Facility_Card : MonoBehaviour
{
    public TMP_Text title, description, lockText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(string title, string desc)
    {
        if (this.title == null)
        {
            this.title = GameUi.Child<TextMeshProUGUI>(this, "Title");
            description = GameUi.Child<TextMeshProUGUI>(this, "Description");
            lockText = GameUi.Child<TextMeshProUGUI>(this, "Lock");
        }
        this.title.text = title;
        description.text = desc;
        lockText.text = "UNLOCKED";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckLock() { lockText.text = "LOCKED"; }
}

/// <summary>The developer console: a root whose texts the plug-in never translates.</summary>
public class CommandConsole : MonoBehaviour { }

public class UT_TextScrawl : MonoBehaviour
{
    /// <summary>Writes s to its text (on this object or a child).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(string s) { GetComponentInChildren<TMP_Text>(true).text = s; }
}
