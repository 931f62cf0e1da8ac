// Stand-in for Unity's UI (not Unity itself): a Text prints its text on standard output, the screen here, when it
// changes or shows; a Button's onClick is what a tap would invoke.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        string m_Text = string.Empty;
        public Font font;

        public string text
        {
            get { return m_Text; }
            set
            {
                bool changed = value != m_Text;
                m_Text = value;
                if (changed && enabledNow && gameObject.activeInHierarchy) Show();
            }
        }

        void OnEnable()
        {
            Show();
        }

        void Show()
        {
            if (!string.IsNullOrEmpty(m_Text)) Console.WriteLine(m_Text);
        }
    }

    public class Image : MonoBehaviour
    {
        public float fillAmount;
    }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        UnityAction m_Calls;

        public void AddListener(UnityAction call)
        {
            m_Calls += call;
        }

        public void Invoke()
        {
            m_Calls?.Invoke();
        }
    }
}
