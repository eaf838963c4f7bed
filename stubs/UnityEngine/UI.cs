// Stand-in for the Unity engine: events, UI (Graphic, Image, Slider, Button, EventTrigger) and TextMeshPro's text.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1 }

    public class BaseEventData { }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : Events.UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        /// <summary>
        /// Entries are only stored here, and nothing in this stub invokes them, unlike Unity's
        /// EventTrigger, which runs matching callbacks on pointer events.
        /// </summary>
        public List<Entry> triggers = new List<Entry>();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        /// <summary>
        /// This stub fires only on a direct Invoke, unlike Unity's Button, which also invokes it
        /// when clicked.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : MonoBehaviour
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        float current;

        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = (float)Math.Round(v);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TextMeshPro : TMP_Text { }
}
