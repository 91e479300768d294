/*
 * A label that sends every text it is given through Caps.Apply, so null or empty text shows as
 * empty.
 */
using UnityEngine.UIElements;

namespace Tellatia.UI
{
	[UxmlElement]
	public partial class CapsLabel : Label
	{
		public CapsLabel() : this(string.Empty)
		{
		}

		public CapsLabel(string text) : base(text)
		{
		}

		// Casing lives in Caps.
		public override string text
		{
			get => base.text;
			set => base.text = Caps.Apply(value);
		}
	}
}
