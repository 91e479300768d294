using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
	/// <summary>
	/// Particle effects on a budget: one shared emitter per <see cref="Style"/>, whose curves read
	/// the particle's normalized lifetime, and a handful of pooled lights. Particles never
	/// instantiate per event and nothing plays on the server.
	/// </summary>
	public static class GameFx
	{
		public enum Style
		{
			/// <summary>Additive soft disk that swells and fades: flashes, flames, glows.</summary>
			Glow,

			/// <summary>Additive streaks that fall under gravity and shrink: welding arcs and hits.</summary>
			Sparks,

			/// <summary>Additive soft disk: slow, for repair motes.</summary>
			Motes,

			/// <summary>Soft puff: readable without glowing, for smoke and dust.</summary>
			Dust,
		}

		/// <summary>
		/// Unity can enter play mode without reloading the domain, so statics from the last session
		/// would still point at destroyed hosts, systems and lights; clearing _libraryLooked also
		/// forces a fresh Resources.Load.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			_host = null;
			_disabled = false;
			_library = null;
			_libraryLooked = false;
			_soft = null;
			_additive = null;
			Systems.Clear();
			Lights.Clear();
		}

		/// <summary>
		/// True where effects can run at all: a client, not batch mode. The host is created on
		/// demand.
		/// </summary>
		public static bool Available => Prepare();

		/// <summary>
		/// Cached for the whole session; each is rebuilt only after ResetStatics or, for the
		/// materials, when the cached one reads as null.
		/// </summary>
		static GameFxLibrary _library;
		static bool _libraryLooked;
		static Material _additive;
		static Material _soft;

		/// <summary>
		/// The library asset loaded from Resources at <see cref="GameFxLibrary.ResourcePath"/>, or
		/// null; looked up once.
		/// </summary>
		public static GameFxLibrary Library
		{
			get
			{
				if (_libraryLooked)
					return _library;
				// Set before loading, so a missing asset is cached as null and not searched for on
				// every access.
				_libraryLooked = true;
				_library = UnityEngine.Resources.Load<GameFxLibrary>(GameFxLibrary.ResourcePath);
				return _library;
			}
		}

		/// <summary>Particle material for glowing styles: the library's additive material, else a URP Unlit fallback.</summary>
		public static Material Additive
		{
			get
			{
				if (_additive != null)
					return _additive;
				// When no shader is found the fallback is null, so this field stays null and the
				// lookup runs again on the next access.
				_additive = Library != null && Library.Additive != null ? Library.Additive : Fallback("FX additive");
				return _additive;
			}
		}

		/// <summary>Particle material for dust/smoke: the library's soft material, else a URP Unlit fallback.</summary>
		public static Material Soft
		{
			get
			{
				if (_soft != null)
					return _soft;
				_soft = Library != null && Library.Soft != null ? Library.Soft : Fallback("FX soft");
				return _soft;
			}
		}

		/// <summary>
		/// A URP Unlit material found by shader name, for when the library has none; null if
		/// neither shader exists.
		/// </summary>
		static Material Fallback(string name)
		{
			// Prefers the particle variant of URP Unlit and falls back to the plain one.
			var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
			             ?? Shader.Find("Universal Render Pipeline/Unlit");
			if (shader == null)
				return null;
			return new Material(shader) {name = name};
		}

		/// <param name="velocity">Mean initial velocity; <paramref name="spread"/> adds per-particle noise in m/s in every axis.</param>
		/// <param name="radius">Starts each particle at a random point in a sphere of this radius (metres).</param>
		public static void Emit(Style style, Vector3 at, int count, Color color, float size, float lifetime,
		                        Vector3 velocity = default, float spread = 0f, float radius = 0f)
		{
			// A zero or negative count emits nothing, and nothing is emitted on the server or in
			// batch mode.
			if (count <= 0 || !Prepare())
				return;
			var ps = SystemFor(style);
			if (ps == null)
				return;

			// Positions are absolute world points: the systems' shape module is off and must not
			// offset them.
			var emit = new ParticleSystem.EmitParams {applyShapeToPosition = false};
			for (var i = 0; i < count; i++)
			{
				// With radius 0, every particle starts exactly at the given point.
				emit.position = at + (radius > 0f ? UnityEngine.Random.insideUnitSphere * radius : Vector3.zero);
				emit.velocity = velocity + (spread > 0f ? UnityEngine.Random.insideUnitSphere * spread : Vector3.zero);
				emit.startColor = color;
				// ±25% size jitter: size 0.4 gives 0.3 to 0.5.
				emit.startSize = size * UnityEngine.Random.Range(0.75f, 1.25f);
				// ±20% lifetime jitter: 1 s gives 0.8 to 1.2 s.
				emit.startLifetime = lifetime * UnityEngine.Random.Range(0.8f, 1.2f);
				emit.rotation = UnityEngine.Random.Range(0f, 360f);
				// Emitted one at a time so each particle gets its own random position, speed, size
				// and spin.
				ps.Emit(emit, 1);
			}
		}

		/// <summary>
		/// Sprays through a local box, mapped into world space: a damaged module's sparking
		/// housing, say. <paramref name="toWorld"/> is a whole transform matrix, so the box rotates
		/// and scales with it; use <see cref="Emit"/> for a single point in space.
		/// </summary>
		public static void EmitInBox(Style style, Bounds localBox, Matrix4x4 toWorld, int count, Color color,
		                             float size, float lifetime, Vector3 velocity = default, float spread = 0f)
		{
			if (count <= 0 || !Prepare())
				return;
			var ps = SystemFor(style);
			if (ps == null)
				return;

			var emit = new ParticleSystem.EmitParams {applyShapeToPosition = false};
			var min = localBox.min;
			var max = localBox.max;
			for (var i = 0; i < count; i++)
			{
				// A box that is flat on an axis keeps every particle on that plane, since Range
				// returns min when min equals max.
				var local = new Vector3(UnityEngine.Random.Range(min.x, max.x),
				                        UnityEngine.Random.Range(min.y, max.y),
				                        UnityEngine.Random.Range(min.z, max.z));
				// MultiplyPoint3x4 ignores the projective row, which suits the position, rotation
				// and scale matrices this takes.
				emit.position = toWorld.MultiplyPoint3x4(local);
				emit.velocity = velocity + (spread > 0f ? UnityEngine.Random.insideUnitSphere * spread : Vector3.zero);
				emit.startColor = color;
				// Wider jitter than Emit: ±30% on size and lifetime.
				emit.startSize = size * UnityEngine.Random.Range(0.7f, 1.3f);
				emit.startLifetime = lifetime * UnityEngine.Random.Range(0.7f, 1.3f);
				emit.rotation = UnityEngine.Random.Range(0f, 360f);
				ps.Emit(emit, 1);
			}
		}

		/// <summary>
		/// A pooled point light that fades out over <paramref name="seconds"/>: welding flashes,
		/// docks igniting, a hit spark. Lights are children of the shared host; once the pool is
		/// full and every light is busy, the one closest to done is reused.
		/// </summary>
		public static void Flash(Vector3 at, Color color, float range, float intensity, float seconds, float glowSize = 0f)
		{
			if (!Prepare())
				return;

			// A glow sprite pairs with the flash: URP point lights light corners at any useful
			// range, but they don't draw a light.
			if (glowSize > 0f)
				Emit(Style.Glow, at, 1, color, glowSize, seconds * 1.4f);

			Light free = null;
			// A light counts as free when it is disabled; entries whose light was destroyed are
			// never picked, yet they stay in the list and count toward MaxLights.
			foreach (var p in Lights)
				if (p.Source != null && !p.Source.enabled)
				{
					free = p;
					break;
				}

			// No free one: grow the pool up to MaxLights, then steal the one with the least time left.
			if (free == null)
			{
				if (Lights.Count >= MaxLights)
				{
					var oldest = float.MaxValue;
					foreach (var p in Lights)
					{
						// Can be negative for a light past its end that Update hasn't disabled
						// yet; the smallest value wins.
						var left = p.Start + p.Seconds - Time.time;
						if (left < oldest)
						{
							oldest = left;
							free = p;
						}
					}
				}
				else
				{
					var go = new GameObject("Flash light");
					// Parented to the host, which survives scene loads, so pooled lights do too;
					// Prepare has made sure the host exists.
					go.transform.SetParent(_host.transform, false);
					var light = go.AddComponent<UnityEngine.Light>();
					light.type = LightType.Point;
					light.shadows = LightShadows.None;
					// Starts off so it reads as free until it is configured below.
					light.enabled = false;
					free = new Light {Source = light};
					Lights.Add(free);
				}
			}

			// A stolen entry whose light was destroyed ends the flash with no light.
			if (free == null || free.Source == null)
				return;
			free.Source.transform.position = at;
			free.Source.color = color;
			free.Source.range = range;
			free.Source.intensity = intensity;
			free.Source.enabled = true;
			// Time.time is scaled time, so a timeScale of 0 freezes the fade.
			free.Start = Time.time;
			// The 0.02 s floor keeps Update's division by Seconds away from zero.
			free.Seconds = Mathf.Max(0.02f, seconds);
			// The peak is kept apart from the live intensity so the fade always scales from the
			// start value.
			free.Intensity = intensity;
		}

		static readonly Dictionary<Style, ParticleSystem> Systems = new Dictionary<Style, ParticleSystem>();
		static readonly List<Light> Lights = new List<Light>();

		sealed class Light
		{
			public UnityEngine.Light Source;
			public float Start;
			public float Seconds;
			public float Intensity;
		}

		sealed class GameFxHost : MonoBehaviour
		{
			void Update()
			{
				var now = Time.time;
				foreach (var p in Lights)
				{
					if (p.Source == null || !p.Source.enabled)
						continue;
					// Fraction of the flash elapsed: halfway, t = 0.5 gives (1 − 0.5)² = a quarter
					// of the peak.
					var t = (now - p.Start) / p.Seconds;
					// Disabling at the end is what returns the light to the pool.
					if (t >= 1f)
					{
						p.Source.enabled = false;
						continue;
					}

					// Ease-out: a flash should fall hard rather than decay linearly.
					p.Source.intensity = p.Intensity * (1f - t) * (1f - t);
				}
			}
		}

		/// <summary>
		/// A stopped, world-space particle system with no emission of its own, drawn as
		/// camera-facing billboards without shadows or probes; particles come from explicit emits.
		/// Also the factory for every shared emitter, so the tuning lives in one place.
		/// </summary>
		public static ParticleSystem CreateSystem(string name, Transform parent, Material material, int maxParticles = 200)
		{
			if (!Prepare())
				return null;
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			var ps = go.AddComponent<ParticleSystem>();
			// Stopped and cleared so nothing from the default setup plays before it is configured.
			ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

			var main = ps.main;
			main.playOnAwake = false;
			// Looping keeps a played system from reaching the end of its duration and stopping.
			main.loop = true;
			// World space leaves particles where they were emitted when the parent moves.
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.maxParticles = maxParticles;
			// Hierarchy scaling lets the parent's scale size the particles.
			main.scalingMode = ParticleSystemScalingMode.Hierarchy;
			var emission = ps.emission;
			// A zero rate means particles only ever come from explicit emits.
			emission.rateOverTime = 0f;
			var shape = ps.shape;
			shape.enabled = false;

			var renderer = go.GetComponent<ParticleSystemRenderer>();
			renderer.sharedMaterial = material;
			renderer.renderMode = ParticleSystemRenderMode.Billboard;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			// Distance sorting draws far particles first, so soft blended puffs overlap in order.
			renderer.sortMode = ParticleSystemSortMode.Distance;
			return ps;
		}

		static ParticleSystem SystemFor(Style style)
		{
			// The Unity null check rebuilds a system that was destroyed.
			if (Systems.TryGetValue(style, out var existing) && existing != null)
				return existing;

			// Callers run Prepare first, so the host exists here; at the particle cap (600 for
			// dust, 800 otherwise) further emits add nothing until particles die.
			var created = CreateSystem($"FX {style}", _host.transform,
			                           style == Style.Dust ? Soft : Additive,
			                           style == Style.Dust ? 600 : 800);
			if (created == null)
				return null;
			var main = created.main;

			// The shared burst: grow or shrink, fade in, fade out.
			var color = created.colorOverLifetime;
			color.enabled = true;
			var size = created.sizeOverLifetime;
			size.enabled = true;
			var renderer = created.GetComponent<ParticleSystemRenderer>();

			switch (style)
			{
				case Style.Glow:
					// Fades in over the first 2% of the lifetime and out from 20% on.
					color.color = Fade(Color.white, Color.white, 0.02f, 0.2f);
					size.size = Grow(0.6f, 1.3f);
					break;
				case Style.Sparks:
					// Sparks fall at 1.2 times the project's gravity.
					main.gravityModifier = 1.2f;
					color.color = Fade(Color.white, new Color(1f, 0.6f, 0.4f), 0f, 0.6f);
					size.size = Grow(1f, 0.3f);
					// Stretched billboards: streak length grows with speed on top of twice the
					// size.
					renderer.renderMode = ParticleSystemRenderMode.Stretch;
					renderer.lengthScale = 2f;
					renderer.velocityScale = 0.04f;
					break;
				case Style.Motes:
					color.color = Fade(Color.white, Color.white, 0.2f, 0.6f);
					size.size = Grow(1f, 0.4f);
					break;
				case Style.Dust:
					color.color = Fade(Color.white, Color.white, 0.08f, 0.35f);
					size.size = Grow(0.5f, 1.6f);

					// Drifts once it's out: losing velocity keeps a puff from sliding past what's making it.
					var drag = created.limitVelocityOverLifetime;
					drag.enabled = true;
					// Drag ignores particle size, so large and small puffs slow alike.
					drag.drag = 1.5f;
					drag.multiplyDragByParticleSize = false;
					break;
			}

			// Played once so emitted particles simulate; the loop keeps it running.
			created.Play();
			Systems[style] = created;
			return created;
		}

		/// <summary>The most pooled point lights <see cref="Flash"/> keeps.</summary>
		public const int MaxLights = 8;

		/// <summary>Creates the host on first use. False on the server and in batch, where nothing plays.</summary>
		static bool Prepare()
		{
			if (_host != null)
				return true;
			if (_disabled)
				return false;
			// A process that isn't a client yet is not cached as disabled, so every call checks
			// again.
			if (Application.isBatchMode || !NebulaRuntime.IsClient)
			{
				// Batch mode never changes; a process that isn't a client yet may become one.
				_disabled = Application.isBatchMode;
				return false;
			}

			// Survives scene loads.
			var go = new GameObject("GameFx");
			UnityEngine.Object.DontDestroyOnLoad(go);
			_host = go.AddComponent<GameFxHost>();
			return true;
		}

		static GameFxHost _host;
		static bool _disabled;

		/// <summary>
		/// A gradient from <paramref name="from"/> to <paramref name="to"/> whose alpha rises from
		/// transparent by <paramref name="fadeIn"/> and falls back to transparent after
		/// <paramref name="fadeOutFrom"/>.
		/// </summary>
		public static ParticleSystem.MinMaxGradient Fade(Color from, Color to, float fadeIn = 0.05f, float fadeOutFrom = 0.5f)
		{
			// Fade(…, 0.02, 0.2) keys alpha 0 at 0, 1 at 0.02, 1 at 0.2 and 0 at 1; the Max guards
			// keep the keys in order when fadeIn is 0 or fadeOutFrom falls at or before fadeIn.
			var gradient = new Gradient();
			gradient.SetKeys(
				new[] {new GradientColorKey(from, 0f), new GradientColorKey(to, 1f)},
				new[]
				{
					new GradientAlphaKey(0f, 0f),
					new GradientAlphaKey(1f, Mathf.Max(0.001f, fadeIn)),
					new GradientAlphaKey(1f, Mathf.Max(fadeIn + 0.001f, fadeOutFrom)),
					new GradientAlphaKey(0f, 1f),
				});
			return new ParticleSystem.MinMaxGradient(gradient);
		}

		/// <summary>A linear multiplier over the lifetime from <paramref name="from"/> to <paramref name="to"/>.</summary>
		public static ParticleSystem.MinMaxCurve Grow(float from, float to)
		{
			// A multiplier of 1 uses the curve's values as they stand: Grow(0.6, 1.3) takes a 1 m
			// particle from 0.6 m to 1.3 m.
			return new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
				new Keyframe(0f, from), new Keyframe(1f, to)));
		}
	}
}
