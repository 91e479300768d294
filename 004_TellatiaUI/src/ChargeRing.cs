/*
 * Draws a circular ring from two Arc children. The track is set once to a full circle, and the
 * fill follows progress or, while spinning, shows a fixed arc whose start advances with real time.
 * A ticker scheduled on attach calls Step every update and is paused on detach. Step draws only
 * while spinning and shown. Children added to the ring go into a content element that sits above
 * both arcs.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
	/// <summary>
	/// A circular progress ring: a full-circle track plus a fill arc
	/// drawn to <see cref="progress"/>, or a fixed arc that rotates
	/// continuously while <see cref="spinning"/>.
	/// Reads --hv-dur-warp-spin (rotation period) and
	/// --hv-size-warp-stroke (stroke width). Content sits in the centre.
	/// </summary>
	[UxmlElement]
	public partial class ChargeRing : VisualElement
	{
		public const string ussClassName = "hv-charge-ring";
		public const string trackUssClassName = ussClassName + "__track";
		public const string fillUssClassName = ussClassName + "__fill";
		public const string contentUssClassName = ussClassName + "__content";
		public const string spinningUssClassName = ussClassName + "--spinning";
		public const string SpinToken = "--hv-dur-warp-spin";
		public const string StrokeToken = "--hv-size-warp-stroke";

		/// <summary>The spinning fill's fixed arc (0.22 rev).</summary>
		public const float SpinArc = 0.22f;
		/// <summary>
		/// The rotation period in seconds, used when the spin token resolves to zero or less.
		/// </summary>
		const float FallbackSpin = 1.2f;

		readonly Arc m_Track;
		readonly Arc m_Fill;
		readonly VisualElement m_Content;
		float m_Progress;
		bool m_Spinning;
		IVisualElementScheduledItem m_Tick;

		public override VisualElement contentContainer => m_Content;

		[UxmlAttribute("progress")]
		public float progress
		{
			get => m_Progress;
			set
			{
				// The clamped value is stored even while spinning, so turning spinning off redraws
				// it. For example, 1.4 is stored as 1.
				m_Progress = Mathf.Clamp01(value);
				if (!m_Spinning) m_Fill.Set(0f, m_Progress);
			}
		}

		[UxmlAttribute("spinning")]
		public bool spinning
		{
			get => m_Spinning;
			set
			{
				// Returning early stops repeated sets from re-running Step or resetting the fill.
				if (m_Spinning == value) return;
				m_Spinning = value;
				EnableInClassList(spinningUssClassName, value);
				if (value) Step();
				else m_Fill.Set(0f, m_Progress);
			}
		}

		public ChargeRing()
		{
			AddToClassList(ussClassName);
			pickingMode = PickingMode.Ignore;
			m_Track = new Arc();
			m_Track.AddToClassList(trackUssClassName);
			m_Track.Set(0f, 1f);
			hierarchy.Add(m_Track);
			m_Fill = new Arc();
			m_Fill.AddToClassList(fillUssClassName);
			hierarchy.Add(m_Fill);
			m_Content = new VisualElement { pickingMode = PickingMode.Ignore };
			m_Content.AddToClassList(contentUssClassName);
			hierarchy.Add(m_Content);
			RegisterCallback<AttachToPanelEvent>(_ =>
			{
				m_Tick?.Pause();
				// Any earlier ticker is paused first, so attaching again never leaves two running.
				// Every(0) runs Step on each scheduler update.
				m_Tick = schedule.Execute(Step).Every(0);
			});
			RegisterCallback<DetachFromPanelEvent>(_ =>
			{
				m_Tick?.Pause();
				m_Tick = null;
			});
		}

		// per-frame, but cheap: spinning only while actually displayed
		void Step()
		{
			if (!m_Spinning || resolvedStyle.display == DisplayStyle.None || !visible)
				return;
			float seconds = MotionTokens.Seconds(this, SpinToken);
			if (seconds <= 0f) seconds = FallbackSpin;
			// The start is the fraction of a turn that has passed. With a 1.2 s period at 3.0 s,
			// 3.0 / 1.2 = 2.5, which repeats to 0.5, so the arc begins at 6 o'clock. Reduced
			// motion keeps it at 12 o'clock.
			float start = UIMotion.IsReduced(this)
				? 0f
				: Mathf.Repeat((float)(Time.realtimeSinceStartupAsDouble / seconds), 1f);
			m_Fill.Set(start, SpinArc);
		}

		sealed class Arc : VisualElement
		{
			float m_Start;
			/// <summary>
			/// This starts at -1 so that the first Set, even Set(0, 0), differs from it and
			/// triggers a repaint.
			/// </summary>
			float m_Length = -1f;

			public Arc()
			{
				pickingMode = PickingMode.Ignore;
				generateVisualContent += Draw;
			}

			public void Set(float start, float length)
			{
				if (Mathf.Approximately(start, m_Start) && Mathf.Approximately(length, m_Length))
					return;
				m_Start = start;
				m_Length = length;
				MarkDirtyRepaint();
			}

			void Draw(MeshGenerationContext context)
			{
				if (m_Length <= 0.001f) return;
				Rect rect = contentRect;
				if (rect.width <= 0f || rect.height <= 0f) return;
				float line = Mathf.Max(1f, MotionTokens.Number(this, StrokeToken));
				Painter2D p = context.painter2D;
				p.strokeColor = resolvedStyle.color;
				p.lineWidth = line;
				p.lineCap = LineCap.Butt;
				// Pulling the radius in by half the stroke keeps the line inside the content rect.
				// For a 100x80 rect with a 4 px line, 40 - 2 = 38.
				float radius = Mathf.Min(rect.width, rect.height) * 0.5f - line * 0.5f;
				float from = -90f + 360f * m_Start; // 12 o'clock start
				p.BeginPath();
				p.Arc(rect.center, radius, from, from + 360f * Mathf.Min(1f, m_Length));
				p.Stroke();
			}
		}
	}
}
