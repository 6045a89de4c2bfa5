// Does Unity's part: the scenes "Scenes/MainMenu" and "Scenes/Maze", which Unity keeps in scene files,
// built in code with the prefabs they instantiate and the wiring of their sliders. Art is left blank.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Scenes
{
    // Sliders wired to a method of the same name, moved by the player's "NAME VALUE".
    public static readonly Dictionary<string, Slider> wiredSliders = new Dictionary<string, Slider>();

    public static void Register(bool batch)
    {
        Engine.scenes["Scenes/MainMenu"] = MainMenu;
        Engine.scenes["Scenes/Maze"] = () => Maze(!batch);
    }

    static void MainMenu()
    {
        foreach (Slider slider in Sliders(Fill(Make<DataMenu>("DataMenu"))))
        {
            var number = Make<SliderText>(slider.gameObject.name + "Text");
            number.gameObject.AddComponent<TextMeshProUGUI>();
            number.sliderUI = slider;
            slider.onValueChanged.AddListener(value => number.UpdateText());
        }
    }

    static void Maze(bool graphicVersion)
    {
        var environment = Fill(Make<Environment>("Environment"));
        environment.graphicVersion = graphicVersion;
        environment.floor = Engine.Prefab(Tile());
        environment.goal = Engine.Prefab(Make<SpriteRenderer>("Goal").gameObject);
        environment.agent = Make<Agent>("Agent");
        Engine.Prefab(environment.agent.gameObject);

        var manager = Fill(Make<CoroutineManager>("CoroutineManager"));
        manager.decadimentoParent = new GameObject("decadimentoParent");
        manager.decadimentoSlider.transform.SetParent(manager.decadimentoParent.transform);
        foreach (Slider slider in Sliders(manager))
        {
            slider.onValueChanged.AddListener(value => manager.UpdateAgentParameters());
        }
        var speed = Make<Slider>("speed");
        speed.value = 2;
        speed.onValueChanged.AddListener(manager.setTimer);
        wiredSliders["setTimer"] = speed;

        Make<CameraScript>("Main Camera").gameObject.AddComponent<Camera>();
    }

    static GameObject Tile()
    {
        var floor = Fill(Make<Floor>("Floor"));
        floor.gameObject.AddComponent<SpriteRenderer>();
        foreach (Image arrow in new[] { floor.nordArrow, floor.sudArrow, floor.eastArrow, floor.weastArrow })
        {
            arrow.color = new Color(0, 0, 0);
        }
        return floor.gameObject;
    }

    static T Make<T>(string name) where T : Component
    {
        return new GameObject(name).AddComponent<T>();
    }

    // Gives each public UI field of the script a control of its own, named after the field.
    static T Fill<T>(T script) where T : Component
    {
        foreach (FieldInfo field in typeof(T).GetFields())
        {
            if (field.FieldType.Namespace == "TMPro" || field.FieldType.Namespace == "UnityEngine.UI")
            {
                var control = new GameObject(field.Name);
                control.transform.SetParent(script.transform);
                field.SetValue(script, control.AddComponent(field.FieldType));
            }
        }
        return script;
    }

    static IEnumerable<Slider> Sliders(Component script)
    {
        return script.GetType().GetFields().Select(field => field.GetValue(script)).OfType<Slider>();
    }
}
