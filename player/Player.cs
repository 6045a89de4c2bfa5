// Does Unity's part for the scripts: opens the scenes, runs the frames (1/60 s of game time each),
// turns typed commands into the presses, typing and keys of a user, and prints the screen.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Player
{
    /// <summary>
    /// Game time per engine frame; at this rate "wait 0.5" turns into 30 frames.
    /// </summary>
    const float frameTime = 1f / 60f;
    /// <summary>
    /// Set and Press search only these types, and Scripts matches exact types, so subclasses are
    /// not reached.
    /// </summary>
    static readonly Type[] controls = { typeof(DataMenu), typeof(CoroutineManager), typeof(CameraScript) };
    static readonly Type[] shown = { typeof(DataMenu), typeof(Environment), typeof(CoroutineManager) };

    public static void Main(string[] args)
    {
        // With --batch the maze opens at once and frames run until no coroutine is left; no
        // commands are read and nothing is printed.
        bool batch = args.Contains("--batch");
        Scenes.Register(batch);
        SceneManager.LoadScene(batch ? "Scenes/Maze" : "Scenes/MainMenu");
        if (batch)
        {
            do
            {
                // The first frame loads the scene, and if no coroutine is running after it, the
                // run ends there.
                Engine.Frame(frameTime);
            } while (Engine.runningCoroutines > 0);
            return;
        }
        Frame();
        Print();
        string line;
        while (!Engine.quit && (line = Console.ReadLine()) != null)
        {
            string command = line.Trim();
            if (command == "")
            {
                continue;
            }
            try
            {
                Execute(command.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                // Only these parse and lookup failures mean an unknown command, and then no screen
                // is printed; ArgumentNullException counts among them, so "wait" without a number
                // lands here.
                Console.WriteLine("not known: " + command);
                continue;
            }
            Print();
        }
    }

    // One frame, and one more while a scene is waiting to open.
    static void Frame()
    {
        do
        {
            Engine.Frame(frameTime);
        } while (Engine.loadPending && !Engine.quit);
    }

    static void Execute(string[] words)
    {
        // A lone word gives a null argument, which Set and Press treat as no argument.
        string arg = words.Length > 1 ? string.Join(" ", words.Skip(1)) : null;
        switch (words[0])
        {
            case "wait":
                // "wait 1" runs 60 frames, stops early on quit, and returns without the extra
                // frame at the end.
                for (int frames = (int)Math.Round(Number(arg) * 60); frames > 0 && !Engine.quit; frames--)
                {
                    Frame();
                }
                return;
            case "key":
                // The key is down only in the frame that follows, because the engine clears
                // pressed keys after each frame.
                Input.PressKey(Enum.Parse<KeyCode>(arg));
                break;
            case "axis":
                // The last word is the value and the words between are the axis name, so "axis
                // Horizontal -1" holds Horizontal at -1 until set again.
                Input.SetAxis(string.Join(" ", words.Skip(1).SkipLast(1)), Number(words.Last()));
                break;
            default:
                // A field wins over a method of the same name.
                if (!Set(words[0], arg) && !Press(words[0], arg))
                {
                    throw new ArgumentException(words[0]);
                }
                break;
        }
        Frame();
    }

    static float Number(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    // Types into, moves or sets the control that the public field NAME holds.
    static bool Set(string name, string arg)
    {
        // The first script whose field NAME holds a control that fits the argument takes it;
        // otherwise the next script is tried.
        foreach (Component script in Scripts(controls))
        {
            switch (script.GetType().GetField(name)?.GetValue(script))
            {
                case TMP_InputField field:
                    field.text = arg ?? "";
                    return true;
                case TextMeshProUGUI text:
                    text.text = arg ?? "";
                    return true;
                case Slider slider when arg != null:
                    slider.value = Number(arg);
                    return true;
                // Other words fall through, so Press may still find a method of that name.
                case Toggle toggle when arg == "on" || arg == "off":
                    toggle.isOn = arg == "on";
                    return true;
            }
        }
        return false;
    }

    // Presses the button, or moves the slider, wired to the public method NAME.
    static bool Press(string name, string arg)
    {
        // A wired slider is tried first, and only when there is an argument; the bool test skips a
        // slider from a replaced scene, and the wired method runs only if the value changes.
        if (arg != null && Scenes.wiredSliders.TryGetValue(name, out Slider wired) && wired)
        {
            wired.value = Number(arg);
            return true;
        }
        foreach (Component script in Scripts(controls))
        {
            // DeclaredOnly leaves out inherited methods such as StartCoroutine.
            MethodInfo method = script.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            ParameterInfo[] parameters = method?.GetParameters();
            // No argument needs a parameterless method and one argument needs a one-parameter
            // method; otherwise the next script is tried.
            if (method != null && parameters.Length == (arg == null ? 0 : 1))
            {
                // "3" becomes an int for an int parameter; text that fails to convert ends as not
                // known.
                object[] args = parameters.Select(p => Convert.ChangeType(arg, p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                try
                {
                    method.Invoke(script, args);
                }
                catch (TargetInvocationException e)
                {
                    // An exception inside the method is logged, and the command still counts as
                    // done.
                    Debug.Log(e.InnerException);
                }
                return true;
            }
        }
        return false;
    }

    static Component[] Scripts(Type[] types)
    {
        // Prefabs are never found, because the engine drops them from its object list.
        return UnityEngine.Object.FindObjectsOfType<Component>().Where(c => types.Contains(c.GetType())).ToArray();
    }

    static void Print()
    {
        foreach (Component script in Scripts(shown))
        {
            foreach (FieldInfo field in script.GetType().GetFields())
            {
                string value = Show(field.GetValue(script));
                if (value != null)
                {
                    Console.WriteLine(field.Name + ": " + value);
                }
            }
        }
        foreach (var pair in Scenes.wiredSliders.Where(pair => pair.Value))
        {
            Console.WriteLine(pair.Key + ": " + pair.Value.value);
        }
        Environment environment = UnityEngine.Object.FindObjectOfType<Environment>();
        if (environment != null && environment.tiles != null)
        {
            PrintMaze(environment);
        }
        Console.WriteLine();
    }

    static string Show(object control)
    {
        switch (control)
        {
            // This case is tested first, so a control on or under an inactive object is hidden
            // whatever its type.
            case Component hidden when !hidden.gameObject.activeInHierarchy:
                return null;
            case TMP_InputField field:
                return field.text;
            case TextMeshProUGUI text:
                return text.text;
            case Toggle toggle:
                return toggle.isOn ? "on" : "off";
            case Slider slider:
                // A SliderText pointing at the slider adds its text in brackets.
                SliderText number = UnityEngine.Object.FindObjectsOfType<SliderText>().FirstOrDefault(t => t.sliderUI == slider);
                return slider.value + (number ? " (" + number.GetComponent<TextMeshProUGUI>().text + ")" : "");
            default:
                return null;
        }
    }

    // The grid, top row first: # no tile, A the agent, G the goal, + a coloured tile, . a white one;
    // then each tile that shows a Q value, its lit arrows marked with *.
    static void PrintMaze(Environment environment)
    {
        Camera camera = Camera.main;
        Vector3 at = camera.transform.position;
        Console.WriteLine("camera: " + at.x + " " + at.y + " " + at.z + " size " + camera.orthographicSize);
        Agent agent = CoroutineManager.agent;
        Vector3 origin = environment.transform.position;
        // The agent's offset from the environment, rounded, is its cell: (3.4, 1.6) over origin
        // (0, 0) gives (3, 2); no live agent gives (-1, -1), which matches no cell.
        var agentCell = agent ? ((int)Math.Round(agent.transform.position.x - origin.x), (int)Math.Round(agent.transform.position.y - origin.y)) : (-1, -1);
        GameObject[,] tiles = environment.tiles;
        // Rows go from the highest y down, so the top of the maze prints first.
        for (int y = tiles.GetLength(1) - 1; y >= 0; y--)
        {
            var row = new char[tiles.GetLength(0)];
            for (int x = 0; x < row.Length; x++)
            {
                // Checks run in order, so an agent on the goal prints A; only exact opaque white
                // prints '.'.
                row[x] = tiles[x, y] == null ? '#' : (x, y) == agentCell ? 'A' : (x, y) == environment.goalState ? 'G'
                    : tiles[x, y].GetComponent<SpriteRenderer>().color.Equals(new Color(1, 1, 1)) ? '.' : '+';
            }
            Console.WriteLine(new string(row));
        }
        for (int y = tiles.GetLength(1) - 1; y >= 0; y--)
        {
            for (int x = 0; x < tiles.GetLength(0); x++)
            {
                Floor floor = tiles[x, y]?.GetComponent<Floor>();
                var values = floor == null ? null : new[] { ("N", floor.nordQ, floor.nordArrow), ("S", floor.sudQ, floor.sudArrow), ("E", floor.eastQ, floor.eastArrow), ("W", floor.weastQ, floor.weastArrow) };
                if (values != null && values.Any(v => v.Item2.text != ""))
                {
                    // A * marks an arrow whose colour is not opaque black, the colour every arrow
                    // of the tile prefab starts with.
                    Console.WriteLine(x + "," + y + ": " + string.Join(" ", values.Select(v => v.Item1 + "=" + v.Item2.text + (v.Item3.color.Equals(new Color(0, 0, 0)) ? "" : "*"))));
                }
            }
        }
    }
}
