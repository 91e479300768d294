/*
 * Builds a frame whose first hierarchy child is a rail of three non-pickable parts, in the order
 * diamond, rule, diamond. The content element follows the rail.
 */
using UnityEngine.UIElements;

namespace Tellatia.UI
{
	/// <summary>
	/// Column frame: a diamond–rule–diamond divider rail above the
	/// content. Content goes INSIDE.
	/// </summary>
	[UxmlElement]
	public partial class ColumnFrame : VisualElement
	{
		public const string ussClassName = "hv-frame";
		public const string railUssClassName = ussClassName + "__rail";
		public const string ruleUssClassName = ussClassName + "__rule";
		public const string diamondUssClassName = ussClassName + "__diamond";
		public const string contentUssClassName = ussClassName + "__content";

		readonly VisualElement m_Content;

		public ColumnFrame()
		{
			AddToClassList(ussClassName);
			var rail = new VisualElement { pickingMode = PickingMode.Ignore };
			rail.AddToClassList(railUssClassName);
			hierarchy.Add(rail);
			rail.Add(Part(diamondUssClassName));
			rail.Add(Part(ruleUssClassName));
			rail.Add(Part(diamondUssClassName));
			m_Content = new VisualElement();
			m_Content.AddToClassList(contentUssClassName);
			hierarchy.Add(m_Content);
		}

		/// <summary>
		/// Because contentContainer is redirected, Add calls and UXML children land in the content
		/// element below the rail rather than next to it.
		/// </summary>
		public override VisualElement contentContainer => m_Content;

		/// <summary>
		/// Creates one rail piece that ignores picking and carries only the given class, which is
		/// used for styling.
		/// </summary>
		static VisualElement Part(string className)
		{
			var element = new VisualElement { pickingMode = PickingMode.Ignore };
			element.AddToClassList(className);
			return element;
		}
	}
}
