// Stand-in for the Unity engine: Camera, SpriteRenderer, the UI controls, UnityEvent and TextMesh Pro's texts.
// Nothing is drawn: each keeps the state that the scripts set and read.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Camera : Component
    {
        public float orthographicSize = 5;

        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public class SpriteRenderer : Component
    {
        public Color color = new Color(1, 1, 1);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            listeners.ForEach(call => call(arg0));
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }

    public class Image : Component
    {
        public Color color = new Color(1, 1, 1);
    }

    public class Slider : Component
    {
        float current;

        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        // A new value runs what is wired to the slider, as in Unity.
        public float value
        {
            get => current;
            set
            {
                if (value != current)
                {
                    current = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }

    public class Toggle : Component
    {
        public bool isOn;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : Component
    {
        public string text = "";
    }

    public class TMP_InputField : Component
    {
        public string text = "";
    }
}
