/*
 * Builds a non-interactive status line: a mark element, then a text column holding a caps title
 * and a plain message, with the kind shown only as a class on the root. Both constructors end by
 * routing their arguments through the title, message and kind setters, so the hiding and class
 * rules apply the same way at construction as on later changes.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// Status line with a kind-coloured mark, a <see cref="CapsLabel"/> title and an optional message.
    /// <c>pickingMode = ignore</c> on the root and every child element, labels included.
    /// </summary>
    [UxmlElement]
    public partial class Toast : VisualElement
    {
        public const string ussClassName = "hv-toast";
        public const string markUssClassName = "hv-toast__mark";
        public const string textUssClassName = "hv-toast__text";
        public const string titleUssClassName = "hv-toast__title";
        public const string messageUssClassName = "hv-toast__message";
        public const string kindUssClassPrefix = "hv-toast--";

        readonly CapsLabel m_Title;
        readonly Label m_Message;
        ToastKind m_Kind;

        /// <summary>
        /// Parameterless form for UXML: empty title and message, so the message starts hidden, and
        /// the Info kind.
        /// </summary>
        public Toast() : this(string.Empty, string.Empty, ToastKind.Info)
        {
        }

        public Toast(string title, string message, ToastKind kind = ToastKind.Info)
        {
            AddToClassList(ussClassName);
            pickingMode = PickingMode.Ignore;

            var mark = new VisualElement { pickingMode = PickingMode.Ignore };
            mark.AddToClassList(markUssClassName);
            hierarchy.Add(mark);

            var text = new VisualElement { pickingMode = PickingMode.Ignore };
            text.AddToClassList(textUssClassName);
            hierarchy.Add(text);

            m_Title = new CapsLabel { pickingMode = PickingMode.Ignore };
            m_Title.AddToClassList(titleUssClassName);
            text.Add(m_Title);

            // With rich text off, any markup characters in the message are shown literally.
            m_Message = new Label { pickingMode = PickingMode.Ignore, enableRichText = false };
            m_Message.AddToClassList(messageUssClassName);
            text.Add(m_Message);

            this.title = title;
            this.message = message;
            this.kind = kind;
        }

        [UxmlAttribute]
        public string title
        {
            get => m_Title.text;
            set => m_Title.text = value;
        }

        [UxmlAttribute]
        public string message
        {
            get => m_Message.text;
            set
            {
                // Null is stored as an empty string, and null or empty adds hv-motion-hidden; any
                // later non-empty message removes it again.
                m_Message.text = value ?? string.Empty;
                m_Message.EnableInClassList("hv-motion-hidden", string.IsNullOrEmpty(value));
            }
        }

        [UxmlAttribute]
        public ToastKind kind
        {
            get => m_Kind;
            set
            {
                // The old kind's class is removed before the swap, so only one kind class stays on
                // the root; for example, switching Info to another kind drops hv-toast--info.
                RemoveFromClassList(kindUssClassPrefix + m_Kind.ToString().ToLowerInvariant());
                m_Kind = value;
                AddToClassList(kindUssClassPrefix + m_Kind.ToString().ToLowerInvariant());
            }
        }
    }
}
