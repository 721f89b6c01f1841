// Stand-in for the Unity engine: UnityEngine.UI, EventSystems, Events and TextMeshPro, holding
// the state the scripts set and read. Nothing is drawn; the host reads the state to show it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            m_Listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (var listener in m_Listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public EventSystem()
        {
            // current is set on construction in this stub; Unity sets it when an EventSystem is
            // enabled.
            current = this;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // The pointer data is ignored and no select or deselect events are sent, unlike
            // Unity's SetSelectedGameObject.
            SetSelectedGameObject(selected);
        }

        private void OnDestroy()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class StandaloneInputModule : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public Selectable selectOnDown { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; }

        public Selectable FindSelectableOnDown()
        {
            // Only the explicit selectOnDown is returned; Unity searches for a neighbour when
            // navigation is automatic.
            return navigation.selectOnDown;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>
        /// A click reaches onClick only while the button is enabled and interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (enabled && interactable)
            {
                onClick.Invoke();
            }
        }
    }

    public class InputField : Selectable
    {
        public void OnPointerClick(PointerEventData eventData)
        {
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        private const float k_LineHeight = 20f;

        public string text { get; set; } = "";
        public Color color { get; set; } = Color.black;

        /// <summary>
        /// One line height for each line of the text.
        /// </summary>
        public float preferredHeight
        {
            get { return (text.Split('\n').Length) * k_LineHeight; }
        }
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public class OptionData
        {
            public string text { get; set; }

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        public List<OptionData> options { get; } = new List<OptionData>();
        public TMP_Text captionText { get; set; }
    }
}
