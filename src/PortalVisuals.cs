/*
 * Recolours registered portals' glow and particle effects, draws the names of linked portals'
 * destinations above them, and rings the minimap pins of coloured portals. Portals must be passed
 * to Register before Tick can see them, and Tick must be called often. Each time its throttle
 * allows, Tick hands every valid portal the colour PortalUI shows for it. Apply captures a
 * portal's original glow and gradients into Originals the first time it gets a colour, then writes
 * recoloured or copied values only when that colour changes. DrawFloatingNames must run inside
 * OnGUI, and PinRing keeps one ring Image per pin in Rings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Portaler {
	// The portal's colour. The ordinary portal is recoloured in place: every particle system of its effects
	// is recoloured by HSV, keeping that system's own brightness, and the glow of its doorway takes the colour
	// too. Nothing is destroyed, so portals without a colour are left completely alone.
	public static class PortalVisuals {
		// The particles of one system, and what recolouring them takes. 'Amount' is how far a system is moved
		// towards the colour, and 'Mix' marks a swirl, which is blended towards a dimmed copy of the colour
		// instead of taking its hue.
		sealed class FireOrig {
			public ParticleSystem Ps;
			/// <summary>
			/// Copies made by Copy when the portal is captured. Every recolour starts from these,
			/// never from the system's current colours, so repeated applies don't compound, and
			/// they are what is written back when the colour is cleared.
			/// </summary>
			public ParticleSystem.MinMaxGradient Start, Life, Speed, Custom1, Custom2;
			/// <summary>
			/// True only when custom data is enabled and that stream is in Color mode; otherwise
			/// Custom1 and Custom2 are never read or written.
			/// </summary>
			public bool HasCustom1, HasCustom2;
			public float Amount = 1f;
			public bool Mix;
		}
		sealed class Orig {
			public Color Emission;
			public Light Light;
			public Color LightColor;
			public List<FireOrig> Fire = new List<FireOrig>();
			/// <summary>
			/// The colour last written to this portal. It starts at -1, so the first apply always
			/// differs from it and writes, even for colour 0.
			/// </summary>
			public int Applied = -1;
		}
		/// <summary>
		/// The Time.time at which Tick may next run.
		/// </summary>
		private static float _nextApply;
		const float CenterTint = 0f;
		const float SwirlTint = 0.5f;
		const float SwirlBrightness = 0.55f; // the brightness of the colour a swirl ('Mix') is blended towards
		/// <summary>
		/// Portals passed to Register. Tick removes destroyed ones, which compare equal to null
		/// under Unity's equality.
		/// </summary>
		static readonly List<TeleportWorld> Loaded = new List<TeleportWorld>();
		/// <summary>
		/// Holds only portals that have had a colour at least once. An entry stays after the colour
		/// is cleared, so a later colour is applied from the same saved originals.
		/// </summary>
		static readonly Dictionary<TeleportWorld, Orig> Originals = new Dictionary<TeleportWorld, Orig>();
		static readonly AccessTools.FieldRef<EffectFade, ParticleSystem[]> FadeParticles =
			AccessTools.FieldRefAccess<EffectFade, ParticleSystem[]>("m_particles");
		/// <summary>
		/// Prefab keys Dump has already logged.
		/// </summary>
		static readonly HashSet<string> Dumped = new HashSet<string>();

		public static void Register(TeleportWorld tw) {
			// List.Contains makes each registration linear in the number of loaded portals.
			if (tw != null && !Loaded.Contains(tw)) Loaded.Add(tw);
		}

		// Runs at 4 Hz (20 Hz with the rename window open, for the live preview).
		public static void Tick() {
			if (Time.time < _nextApply) return;
			// For example, at Time.time 10.0 with the rename window closed, the next pass runs at
			// 10.25.
			_nextApply = Time.time + (PortalUI.RenameOpen ? 0.05f : 0.25f);
			// Walks backwards, so RemoveAt doesn't shift the entries still to be visited.
			for (int i = Loaded.Count - 1; i >= 0; i--) {
				TeleportWorld tw = Loaded[i];
				if (tw == null) { Loaded.RemoveAt(i); continue; }
				ZNetView nview = tw.GetComponent<ZNetView>();
				// A portal with an invalid network view is skipped this pass but stays registered.
				if (nview == null || !nview.IsValid()) continue;
				PortalInfo info = PortalClient.Get(nview.GetZDO().m_uid);
				// A portal the client knows nothing about has no colour.
				Apply(tw, info != null ? PortalUI.ShownColor(info) : 0);
			}
			// A safety net: forget the saved originals of portals that no longer exist.
			if (Originals.Count > Loaded.Count + 16) {
				// Runs only once Originals outgrows Loaded by more than 16, so the scan isn't paid
				// on every tick. A destroyed portal is still a usable dictionary key, but it
				// compares equal to null.
				List<TeleportWorld> gone = new List<TeleportWorld>();
				foreach (KeyValuePair<TeleportWorld, Orig> kv in Originals) if (kv.Key == null) gone.Add(kv.Key);
				foreach (TeleportWorld tw in gone) Originals.Remove(tw);
			}
		}

		// Called every Tick, so a colour that came in after the portal was created reaches its effects at the
		// next apply. The originals are captured the first time a portal gets a colour.
		static void Apply(TeleportWorld tw, int color) {
			Orig orig;
			if (!Originals.TryGetValue(tw, out orig)) {
				if (color == 0) return; // no colour: not captured, so never touched (the common case)
				orig = Capture(tw);
				if (orig == null) return;
				Originals[tw] = orig;
			}
			// A portal whose colour hasn't changed costs only a lookup and this comparison.
			if (orig.Applied == color) return;
			if (Perf.On && !PortalUI.RenameOpen) Plugin.Log.LogInfo(
				"Portal colour: " + PortalColors.Name(orig.Applied < 0 ? 0 : orig.Applied) + " -> " + PortalColors.Name(color) + " at " + tw.transform.position);
			// Set before the writes, so if one of them throws, the same colour is not retried on
			// every tick.
			orig.Applied = color;
			try {
				bool off = !PortalColors.Has(color); // no colour: put back what the portal ships with
				Color target = off ? Color.white : PortalColors.Get(color);
				if (off) {
					tw.m_colorTargetfound = orig.Emission; // the portal's own glow, untinted
				} else {
					// The glow takes the colour at no less than the original glow's brightness.
					float scale = Mathf.Max(1f, Mathf.Max(orig.Emission.r, Mathf.Max(orig.Emission.g, orig.Emission.b)));
					tw.m_colorTargetfound = new Color(target.r * scale, target.g * scale, target.b * scale, orig.Emission.a);
				}
				if (orig.Light != null) orig.Light.color = off ? orig.LightColor : Recolor(orig.LightColor, target);
				foreach (FireOrig f in orig.Fire) {
					if (f.Ps == null) continue;
					float t = f.Amount;
					// Unity's module structs are handles onto the live system, so assigning
					// through a local copy changes the particle system itself.
					ParticleSystem.MainModule main = f.Ps.main;
					main.startColor = off ? Copy(f.Start) : Recolor(f.Start, target, t, f.Mix);
					ParticleSystem.ColorOverLifetimeModule col = f.Ps.colorOverLifetime;
					col.color = off ? Copy(f.Life) : Recolor(f.Life, target, t, f.Mix);
					ParticleSystem.ColorBySpeedModule spd = f.Ps.colorBySpeed;
					spd.color = off ? Copy(f.Speed) : Recolor(f.Speed, target, t, f.Mix);
					ParticleSystem.CustomDataModule data = f.Ps.customData;
					// Custom data streams are rewritten only if they were captured in Color mode.
					if (f.HasCustom1) data.SetColor(ParticleSystemCustomData.Custom1,
						off ? Copy(f.Custom1) : Recolor(f.Custom1, target, t, f.Mix));
					if (f.HasCustom2) data.SetColor(ParticleSystemCustomData.Custom2,
						off ? Copy(f.Custom2) : Recolor(f.Custom2, target, t, f.Mix));
				}
			} catch (Exception e) {
				Plugin.Log.LogWarning("Portal colour: " + e.Message);
			}
		}
		
		// A colour moved 'amount' of the way towards the target. A swirl ('Mix') is blended towards a dimmed
		// copy of the target; anything else takes the target's hue by HSV.
		static Color Recolor(Color orig, Color target, float amount, bool mix) {
			if (mix) {
				// Multiplying the target by SwirlBrightness also scales its alpha, so alpha is
				// restored afterwards. Example: the original (1, 0.5, 0.2) blended half way
				// towards red gives (0.775, 0.25, 0.1).
				Color y = Color.Lerp(orig, target * SwirlBrightness, amount);
				y.a = orig.a; return y;
			}
			// An amount below 1 blends in RGB between the original and its full HSV recolour, so
			// 0.5 lands half way between the two.
			return amount >= 1f ? Recolor(orig, target) : Color.Lerp(orig, Recolor(orig, target), amount);
		}
		static Color Recolor(Color orig, Color target) {
			// Hue from the new colour; saturation the new colour's, scaled by the original's (at least 60%);
			// brightness the original's, scaled by how bright the new colour is (from 12% to full).
			float os, ov, ts, tv; Color.RGBToHSV(orig, out _, out os, out ov); Color.RGBToHSV(target, out float hue, out ts, out tv);
			// Example: an original with saturation 0.2 and value 0.8, recoloured to pure red
			// (saturation 1, value 1), gets saturation 1 × max(0.2, 0.6) = 0.6 and value 0.8. A
			// black target would instead give value 0.8 × 0.12 = 0.096.
			float sat = Mathf.Clamp01(ts * Mathf.Max(os, 0.6f));
			float val = ov * Mathf.Lerp(0.12f, 1f, tv);
			// The HDR flag lets a value above 1 from an HDR original pass through unclamped.
			Color y = Color.HSVToRGB(hue, sat, val, true);
			y.a = orig.a;
			return y;
		}
		// Recolours every colour key of a gradient, keeping its alpha keys.
		static Gradient Recolor(Gradient g, Color target, float amount, bool mix) {
			if (g == null) return null;
			// Unity returns a fresh array from colorKeys, and the edited keys go into a new
			// Gradient, so the saved gradient stays unchanged for the next apply.
			GradientColorKey[] keys = g.colorKeys;
			for (int i = 0; i < keys.Length; i++)
				keys[i].color = Recolor(keys[i].color, target, amount, mix);
			Gradient c = new Gradient { mode = g.mode };
			c.SetKeys(keys, g.alphaKeys);
			return c;
		}
		static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient g, Color target, float amount, bool mix) {
			// Each mode is rebuilt down to single colours. Any mode not listed is returned
			// unchanged.
			switch (g.mode) {
				case ParticleSystemGradientMode.Color:
					return new ParticleSystem.MinMaxGradient(Recolor(g.color, target, amount, mix));
				case ParticleSystemGradientMode.TwoColors:
					return new ParticleSystem.MinMaxGradient(Recolor(g.colorMin, target, amount, mix), Recolor(g.colorMax, target, amount, mix));
				case ParticleSystemGradientMode.Gradient:
					return new ParticleSystem.MinMaxGradient(Recolor(g.gradient, target, amount, mix));
				case ParticleSystemGradientMode.TwoGradients:
					return new ParticleSystem.MinMaxGradient(Recolor(g.gradientMin, target, amount, mix), Recolor(g.gradientMax, target, amount, mix));
				case ParticleSystemGradientMode.RandomColor:
					// The gradient constructor yields Gradient mode, so the mode is set back to
					// RandomColor afterwards.
					ParticleSystem.MinMaxGradient n = new ParticleSystem.MinMaxGradient(Recolor(g.gradient, target, amount, mix));
					n.mode = ParticleSystemGradientMode.RandomColor;
					return n;
				default:
					return g;
			}
		}
		/// <summary>
		/// Builds a separate Gradient with the same mode and keys, so the saved copy shares no
		/// object with the live system.
		/// </summary>
		static Gradient Copy(Gradient g) {
			if (g == null) return null;
			Gradient c = new Gradient { mode = g.mode };
			c.SetKeys(g.colorKeys, g.alphaKeys);
			return c;
		}
		static ParticleSystem.MinMaxGradient Copy(ParticleSystem.MinMaxGradient g) {
			switch (g.mode) {
				case ParticleSystemGradientMode.Gradient:
					return new ParticleSystem.MinMaxGradient(Copy(g.gradient));
				case ParticleSystemGradientMode.TwoGradients:
					return new ParticleSystem.MinMaxGradient(Copy(g.gradientMin), Copy(g.gradientMax));
				case ParticleSystemGradientMode.RandomColor:
					ParticleSystem.MinMaxGradient n = new ParticleSystem.MinMaxGradient(Copy(g.gradient));
					n.mode = ParticleSystemGradientMode.RandomColor;
					return n;
				default:
					return g; // a struct copy; colors are values
			}
		}

		/// <summary>
		/// Returns null on any exception. Apply then stores nothing, so the capture is tried again
		/// on the next apply.
		/// </summary>
		static Orig Capture(TeleportWorld tw) {
			// The portal's glow, the light of its target-found effect, and every particle system under it whose
			// material uses a gradient or surface shader.
			try {
				Orig o = new Orig { Emission = tw.m_colorTargetfound };
				EffectFade tf = tw.m_target_found;
				// Passing true includes inactive children, so effects that are switched off at
				// capture time are still found.
				o.Light = tf != null ? tf.GetComponentInChildren<Light>(true) : null;
				if (o.Light != null) o.LightColor = o.Light.color;
				foreach (ParticleSystemRenderer ren in tw.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
					Material m = ren.sharedMaterial;
					if (m == null || m.shader == null) continue;
					string shader = m.shader.name;
					// Shaders are matched by a case-insensitive substring of their name.
					bool gradient = shader.IndexOf("Gradient", StringComparison.OrdinalIgnoreCase) >= 0,
						custom = false, surface = shader.IndexOf("Surface", StringComparison.OrdinalIgnoreCase) >= 0;
					if (gradient || custom || surface) {
						ParticleSystem ps = ren.GetComponent<ParticleSystem>();
						if (ps == null) continue;
						ParticleSystem.CustomDataModule cd = ps.customData;
						FireOrig fr = new FireOrig { Ps = ps,
							Start = Copy(ps.main.startColor),
							Life = Copy(ps.colorOverLifetime.color),
							Speed = Copy(ps.colorBySpeed.color),
							HasCustom1 = cd.enabled && cd.GetMode(ParticleSystemCustomData.Custom1) == ParticleSystemCustomDataMode.Color,
							HasCustom2 = cd.enabled && cd.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color,
							Amount = gradient ? 1f : surface ? SwirlTint : 0f, Mix = surface && !gradient };
						if (fr.HasCustom1) fr.Custom1 = Copy(cd.GetColor(ParticleSystemCustomData.Custom1));
						if (fr.HasCustom2) fr.Custom2 = Copy(cd.GetColor(ParticleSystemCustomData.Custom2));
						o.Fire.Add(fr);
					}
				}
				if (Perf.On) Dump(tw, o);
				return o;
			} catch (Exception e) {
				Plugin.Log.LogWarning("Portal colour: " + e.Message);
				return null;
			}
		}

		// Diagnosis only (Perf.On): describes each newly seen portal's effects to the log, once per portal
		// prefab, so the gradient channel and shader properties the recolouring must match can be read
		// from the output instead of taken on trust.
		static void Dump(TeleportWorld tw, Orig o) {
			// Removing "(Clone)" lets every instance of one prefab share a single key.
			string key = tw.name.Replace("(Clone)", "");
			if (!Dumped.Add(key)) return;
			StringBuilder build = new StringBuilder("[Perf] Portal fire of " + key + ": " + o.Fire.Count + " particle system(s), runes " + o.Emission);
			foreach (FireOrig f in o.Fire) {
				ParticleSystem ps = f.Ps;
				build.Append("\n  " + ps.name + ": start " + Describe(f.Start) +
					"; life " + (ps.colorOverLifetime.enabled ? "on " + Describe(f.Life) : "off") +
					"; speed " + (ps.colorBySpeed.enabled ? "on" : "off") +
					"; custom data " + (ps.customData.enabled ? "on" : "off") +
					(f.HasCustom1 ? " c1 " + Describe(f.Custom1) : "") + (f.HasCustom2 ? " c2 " + Describe(f.Custom2) : ""));
				ParticleSystemRenderer ren = ps.GetComponent<ParticleSystemRenderer>();
				Material m = ren != null ? ren.sharedMaterial : null;
				if (m != null && m.HasProperty("_GradientChannel"))
					build.Append("; channel " + m.GetFloat("_GradientChannel") + ", asAlpha " + m.GetFloat("_GradientAsAlpha"));
			}
			Plugin.Log.LogInfo(build.ToString());
		}

		static string Describe(ParticleSystem.MinMaxGradient g) {
			switch (g.mode) {
				case ParticleSystemGradientMode.Color: return "color " + g.color;
				case ParticleSystemGradientMode.TwoColors: return "two " + g.colorMin + ".." + g.colorMax;
				case ParticleSystemGradientMode.Gradient: return "gradient " + Keys(g.gradient);
				case ParticleSystemGradientMode.TwoGradients: return "two gradients " + Keys(g.gradientMin) + " / " + Keys(g.gradientMax);
				// RandomColor and any other mode fall through to here, showing the mode's name and
				// its gradient's keys.
				default: return g.mode + " " + Keys(g.gradient);
			}
		}
		static string Keys(Gradient g) {
			if (g == null) return "-";
			StringBuilder b = new StringBuilder("[");
			// For example, a key at time 0.5 with colour (1, 0.25, 0) appends "0.50:1.00,0.25,0.00
			// ".
			foreach (GradientColorKey k in g.colorKeys) b.Append(k.time.ToString("0.00") + ":" + k.color.r.ToString("0.00") + "," + k.color.g.ToString("0.00") + "," + k.color.b.ToString("0.00") + " ");
			return b.Append("]").ToString();
		}

		// Names floating above linked portals within FloatingNameDistance: the name of the portal's destination,
		// behind an arrow in the portal's colour, shrinking with distance and fading out in the last quarter.
		// Drawn on the Repaint pass only.
		static readonly GUIContent Content = new GUIContent();
		// Minimap rings: each is a child of its own pin's UI element, a little larger than the portal icon.
		static readonly Dictionary<Minimap.PinData, Image> Rings = new Dictionary<Minimap.PinData, Image>();
		static GUIStyle _name;
		static Texture2D _arrow;
		static Sprite _ringSprite;

		public static void DrawFloatingNames() {
			// Event.current exists only inside OnGUI. Skipping the layout pass keeps the drawing
			// to one pass per frame.
			if (!Plugin.FloatingNames.Value || Event.current.type != EventType.Repaint) return;
			Player player = Player.m_localPlayer;
			if (player == null || player.IsTeleporting() ||
				Minimap.IsOpen() || Hud.IsUserHidden() || Menu.IsVisible() || InventoryGui.IsVisible()) return;
			Camera cam = global::Utils.GetMainCamera();
			if (cam == null) return;
			// The floor of 2 keeps range above zero, so the divisions for k and alpha are safe.
			float range = Mathf.Max(2f, Plugin.FloatingNameDistance.Value);
			Vector3 me = player.transform.position;
			foreach (PortalInfo portal in PortalClient.Portals) {
				if (!portal.IsLinked) continue;
				float dist = Vector3.Distance(me, portal.Position);
				if (dist > range) continue;
				PortalInfo linked = PortalClient.LinkOf(portal);
				if (linked == null) continue;
				// 3.6 m above the portal's position.
				Vector3 head = portal.Position + Vector3.up * 3.6f;
				Vector3 screen = cam.WorldToScreenPoint(head);
				// A non-positive z means the point is behind the camera.
				if (screen.z <= 0f) continue;
				EnsureStyle();
				// Example: with a range of 20 and a distance of 5, k is 0.25, the font size is
				// round(23.25) = 23, and alpha is 15 / 5, clamped to 1. At a distance of 18, alpha
				// is 2 / 5 = 0.4.
				float k = Mathf.Clamp01(dist / range);
				int fontSize = Mathf.RoundToInt(Mathf.Lerp(26f, 15f, k));
				float alpha = Mathf.Clamp01((range - dist) / (range * 0.25f)); // fade out in the last quarter
				// Portals without a colour get a warm amber arrow.
				Color tint = PortalColors.Has(portal.Color) ? PortalColors.Get(portal.Color) : new Color(1f, 0.75f, 0.3f);
				// With the picture font on, the name is drawn in it whenever it can be.
				string prepared = Plugin.FloatingNamePictureFont.Value ? PortalFont.Prepare(linked.DisplayName) : null;
				if (prepared != null) {
					float runeSize = Mathf.Lerp(30f, 16f, k);
					float runeW = PortalFont.Width(prepared, runeSize), arrowPx = runeSize * 0.9f, gap = runeSize * 0.3f;
					// GUI coordinates run down from the top of the screen, while screen points run
					// up from the bottom, hence Screen.height − screen.y. The arrow, gap and runes
					// are centred together on screen.x.
					float left = screen.x - (arrowPx + gap + runeW) / 2f, y = Screen.height - screen.y - runeSize / 2f;
					// GUI.color is global GUI state, so it is saved and restored to keep the tint
					// off later drawing.
					Color saved = GUI.color;
					GUI.color = new Color(0f, 0f, 0f, 0.6f * alpha);
					GUI.DrawTexture(new Rect(left + 1.5f, y + (runeSize - arrowPx) / 2f + 1.5f, arrowPx, arrowPx), _arrow);
					GUI.color = new Color(tint.r, tint.g, tint.b, alpha);
					GUI.DrawTexture(new Rect(left, y + (runeSize - arrowPx) / 2f, arrowPx, arrowPx), _arrow);
					GUI.color = saved;
					PortalFont.Draw(prepared, left + arrowPx + gap, y, runeSize, alpha);
					continue;
				}
				// _name is one style shared by every label, so its size and colour are set again
				// before each Draw.
				_name.fontSize = fontSize;
				Content.text = linked.DisplayName;
				Vector2 size = _name.CalcSize(Content);
				float arrow = fontSize * 0.9f, textGap = fontSize * 0.3f;
				float width = arrow + textGap + size.x;
				float x = screen.x - width / 2f; // arrow and name are centred together above the portal
				float top = Screen.height - screen.y - size.y / 2f;
				// A dark shadow of the arrow and the name, offset by 1.5 px, drawn first.
				Color baseColor = GUI.color;
				GUI.color = new Color(0f, 0f, 0f, 0.6f * alpha);
				// (size.y − arrow) / 2 centres the arrow vertically against the line of text.
				GUI.DrawTexture(new Rect(x + 1.5f, top + (size.y - arrow) / 2f + 1.5f, arrow, arrow), _arrow);
				_name.normal.textColor = new Color(0f, 0f, 0f, 0.75f * alpha);
				_name.Draw(new Rect(x + arrow + textGap + 1.5f, top + 1.5f, size.x, size.y), Content, false, false, false, false);
				GUI.color = new Color(tint.r, tint.g, tint.b, alpha);
				GUI.DrawTexture(new Rect(x, top + (size.y - arrow) / 2f, arrow, arrow), _arrow);
				GUI.color = baseColor;
				// The name itself in ivory.
				_name.normal.textColor = new Color(1f, 0.96f, 0.88f, alpha);
				_name.Draw(new Rect(x + arrow + textGap, top, size.x, size.y), Content, false, false, false, false);
			}
		}
		/// <summary>
		/// Built lazily on the first draw, which happens inside OnGUI, where GUI.skin can be read.
		/// </summary>
		static void EnsureStyle() {
			if (_name != null) {
				// Pick the Valheim font up the moment it becomes available, keeping the label's own settings.
				if (_name.font == null && PortalUI.ValheimFont != null) _name.font = PortalUI.ValheimFont;
				return;
			}
			_name = new GUIStyle(GUI.skin.label) {
				fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
				wordWrap = false, richText = false
			};
			Font f = PortalUI.ValheimFont;
			if (f != null) _name.font = f;
			// The arrow is white, so GUI.color alone decides its tint.
			_arrow = Art.Arrow(Color.white, 32);
		}

		// Pins of a portal with a colour draw a ring of that colour around their icon.
		public static void PinRing(Minimap.PinData pin, int color) {
			// A pin with no UI element is skipped.
			if (pin?.m_uiElement == null) return;
			Rings.TryGetValue(pin, out Image ring);
			if (!PortalColors.Has(color)) {
				// The ring is disabled rather than destroyed, so a later colour simply re-enables
				// it.
				if (ring != null && ring.enabled) ring.enabled = false;
				return;
			}
			if (ring == null) {
				if (_ringSprite == null) _ringSprite = Art.RingSprite();
				GameObject go = new GameObject("PortalerRing", typeof(RectTransform), typeof(Image));
				RectTransform rt = (RectTransform)go.transform;
				rt.SetParent(pin.m_uiElement, false);
				rt.SetAsFirstSibling();
				// Centred on the pin's element, behind the icon.
				Vector2 centred = new Vector2(0.5f, 0.5f);
				rt.anchorMax = centred; rt.anchorMin = centred;
				rt.anchoredPosition = Vector2.zero;
				ring = go.GetComponent<Image>();
				ring.sprite = _ringSprite;
				// Keeps the ring from catching clicks meant for the pin.
				ring.raycastTarget = false;
				Rings[pin] = ring;
				// Pruning runs only after the dictionary grows past 512 entries.
				if (Rings.Count > 512) Prune();
			}
			// 1.32 times the icon's size, so the ring is a little larger than the icon at any zoom.
			Vector2 size = pin.m_uiElement.rect.size;
			float d = Mathf.Max(size.x, size.y) * 1.32f;
			// Example: a 24 × 24 icon gives d = 31.68. The ring is resized only when it is off by
			// more than half a pixel, and never for an element of zero size.
			if (d > 0f && Mathf.Abs(ring.rectTransform.sizeDelta.x - d) > 0.5f)
				ring.rectTransform.sizeDelta = new Vector2(d, d);
			Color c = PortalColors.Get(color);
			// The colour is assigned only when it has changed.
			if (ring.color != c) ring.color = c;
			if (!ring.enabled) ring.enabled = true;
		}
		/// <summary>
		/// Drops entries whose Image has been destroyed, which compare equal to null. That happens
		/// when the pin's element is destroyed along with its children.
		/// </summary>
		static void Prune() {
			List<Minimap.PinData> gone = new List<Minimap.PinData>();
			foreach (KeyValuePair<Minimap.PinData, Image> kv in Rings) if (kv.Value == null) gone.Add(kv.Key);
			foreach (Minimap.PinData pin in gone) Rings.Remove(pin);
		}
	}
}
