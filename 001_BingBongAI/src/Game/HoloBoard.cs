using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BingBongAI.BingBong;

namespace BingBongAI.Game;

/// <summary>
/// The 3D scoreboard: a world-space canvas standing beside the hoop and turned toward the camera
/// within a limit. It has a clock and a panel for each player with made shots, attempts and the
/// current run, and a beam down to the character it belongs to.
/// </summary>
internal sealed class HoloBoard : MonoBehaviour
{
    // The screen's own units. The screen stands beside the backboard, SideGap clear of its edge
    // and Out from its face.
    private const float Width = 960f;
    private const float Header = 210f;
    private const float PanelWidth = 420f;
    private const float PanelHeight = 270f;
    private const float Gap = 24f;

    // The share of the drop from the rim to the floor that the screen fills, within these scales.
    private const float HeightShare = 0.62f;
    private const float MinScale = 0.0045f;
    private const float MaxScale = 0.008f;
    private const float BackboardHalf = 1.7f;       // Half the backboard across
    private const float SideGap = 0.4f;             // From the backboard's edge to the screen
    private const float Out = 1.2f;                 // Out from the backboard's face
    private const float MaxTurnDegrees = 35f;       // How far it may turn toward the camera
    private static HoloBoard? s_board;

    private const float ResultSeconds = 12f;        // The final score stays up this long
    private const float StaleSeconds = 150f;        // Hidden when nothing new arrives this long
    private const float FadeSeconds = 0.6f;         // Fading in and out

    private static Color Holo => new Color(0.45f, 0.9f, 1f, 1f);
    private static Texture2D? s_scanTexture;
    private static Sprite? s_glow;
    private static Sprite? s_dot;
    private static Sprite? s_ring;

    private BoardState? _state;
    private float _receivedAt;
    private float _hideAt = float.PositiveInfinity;
    private float _shownAt;
    private RectTransform? _rect;
    private CanvasGroup? _group;
    private TextMeshProUGUI _clock = null!;
    private RectTransform _panels = null!;
    private RawImage _scan = null!;
    private LineRenderer? _beam;

    /// <summary>
    /// The height the screen needs, in its own units: the header and a row for every two players,
    /// at most two rows.
    /// </summary>
    public static float HeightUnits(int players)
    {
        // Players beyond four are not given room, matching the four panels Apply draws. Zero
        // players still gets one row. Each row is 294 units: a 270-unit panel plus a 24-unit gap.
        // Three players: rows = 2, so 210 + 588 + 24 = 822.
        var rows = Mathf.Max(1, (Mathf.Min(players, 4) + 1) / 2);
        return Header + rows * 294f + Gap;
    }

    /// <summary>
    /// Where the screen stands and how big it is: beside the backboard, out from its face, and as
    /// large as the drop from the rim to the floor allows.
    /// </summary>
    public static BoardPlace PlaceBeside(Vector3 rim, Vector3 shooter)
    {
        var facing = shooter - rim;
        var backboard = float.MaxValue;

        // Triggers are ignored, and a ring of rays finds the nearest upright surface around the
        // rim, whose face the screen then stands out from.
        var eye = rim + Vector3.up * 0.8f;
        for (var i = 0; i < 24; i++)
        {
            var direction = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
            // Only surfaces within 30 degrees of vertical count, so a floor or ledge under the eye
            // point is not taken for the backboard. The nearest such hit wins, and its normal
            // becomes the facing.
            if (Physics.Raycast(eye, direction, out var hit, 5f, -1, QueryTriggerInteraction.Ignore) &&
                Mathf.Abs(hit.normal.y) < 0.3f && hit.distance < backboard)
            {
                backboard = hit.distance;
                facing = hit.normal;
            }
        }
        facing.y = 0f;
        // With no upright surface hit, facing stays rim-to-shooter. It is flattened first so the
        // screen stays level, and it falls back to world forward when the shooter is right above
        // the rim.
        facing = facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward;

        var ahead = rim + facing * 1.5f;
        // Without ground within 40 m below the spot ahead of the rim, the floor is taken as 4 m
        // under the rim.
        var floor = Physics.Raycast(ahead, Vector3.down, out var below, 40f, -1, QueryTriggerInteraction.Ignore)
            ? below.point.y : rim.y - 4f;
        // The screen is sized as if for two players, so its scale does not change when players
        // join or leave. Example: a rim 3 m above the floor gives 0.62 × 3 / 528 ≈ 0.0035, which
        // is clamped up to 0.0045.
        var scale = Mathf.Clamp(HeightShare * (rim.y - floor) / HeightUnits(2), MinScale, MaxScale);
        var right = Vector3.Cross(Vector3.up, facing);
        // Half the screen's width in metres is added to half the backboard, so the screen's near
        // edge is SideGap clear of the backboard at any scale.
        var half = BackboardHalf + Width * scale / 2f;

        var position = rim + right * (half + SideGap) + facing * Out;
        Plugin.Verbose(
            $"Scoreboard placed: rim {rim}, backboard {(backboard < float.MaxValue ? $"{backboard:0.0} m away" : "not found")}, " +
            $"floor {rim.y - floor:0.0} m below, scale {scale:0.0000}");
        return new BoardPlace(position, facing, scale, floor);
    }

    /// <summary>Bring the screen up, or update it with a new reading.</summary>
    public static void Show(BoardState state)
    {
        if (!Plugin.ShowScoreboard.Value)
        {
            Hide();
            return;
        }

        try
        {
            if (s_board == null)
            {
                s_board = Create();
                var lines = string.Join(", ", state.Players.Select(p => $"{p.Name} {p.Made}/{p.Shots}"));
                Plugin.Verbose($"Scoreboard up at {state.Anchor}: {lines}");
            }
            s_board.Apply(state);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"The scoreboard could not be drawn: {ex.Message}");
        }
    }

    public static void Hide()
    {
        if (s_board != null)
        {
            Destroy(s_board.gameObject);
        }
        s_board = null;
    }

    private static HoloBoard Create()
    {
        var root = new GameObject("Bing Bong AI scoreboard", typeof(RectTransform));
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;

        var board = root.AddComponent<HoloBoard>();
        board._rect = (RectTransform)root.transform;
        board._rect.pivot = new Vector2(0.5f, 1f);
        board._group = root.AddComponent<CanvasGroup>();
        board._group.alpha = 0f;
        board._shownAt = Time.time;

        // A soft halo behind the frame, the dark glass, and the edge.
        Fill(Picture(root.transform, "Glow", GlowSprite, new Color(Holo.r, Holo.g, Holo.b, 0.2f)).rectTransform, -70f);
        Fill(Picture(root.transform, "Inside", UI.UiKit.RoundedSprite, new Color(0.01f, 0.02f, 0.05f, 0.95f)).rectTransform, 0f);
        Fill(Picture(root.transform, "Frame", RingSprite, new Color(Holo.r, Holo.g, Holo.b, 0.95f)).rectTransform, 0f);

        Place(Label(root.transform, Lang.Get("board.title"), 40f, Light(Holo, 0.35f), TextAlignmentOptions.Midline).rectTransform,
            new Vector2(30f, -18f), new Vector2(900f, 60f));

        board._clock = Label(root.transform, "00:00", 110f, Light(Holo, 0.75f), TextAlignmentOptions.Midline);
        Place(board._clock.rectTransform, new Vector2(30f, -78f), new Vector2(900f, 120f));

        board._panels = UI.UiKit.Rect(root.transform, "Players");
        board._panels.anchorMin = board._panels.anchorMax = new Vector2(0.5f, 1f);
        board._panels.pivot = new Vector2(0.5f, 1f);

        board._scan = new GameObject("Scan lines", typeof(RectTransform)).AddComponent<RawImage>();
        board._scan.transform.SetParent(root.transform, false);
        board._scan.texture = ScanTexture;
        board._scan.color = new Color(Holo.r, Holo.g, Holo.b, 1f);
        board._scan.raycastTarget = false;
        Fill(board._scan.rectTransform, 8f);

        board._beam = MakeBeam();
        UI.UiKit.ApplyGameFont(root);
        return board;
    }

    private void Apply(BoardState state)
    {
        _state = state;
        _receivedAt = Time.time;
        // Only a final reading schedules its own hide. A running one stays up until the next
        // reading, or until it goes stale in Update.
        _hideAt = state.Final ? Time.time + ResultSeconds : float.PositiveInfinity;
        // The scale from the reading is clamped again here, so a reading not built by PlaceBeside
        // still cannot size the screen outside these limits.
        _rect!.localScale = Vector3.one * Mathf.Clamp(state.Scale, MinScale, MaxScale);
        transform.position = state.Anchor;

        // Panels are rebuilt on every reading. Destroy takes effect at the end of the frame, so
        // the old panels are still children while the new ones are being added.
        foreach (Transform old in _panels)
        {
            Destroy(old.gameObject);
        }

        var players = state.Players.Take(4).ToList();

        // Two per row, and an odd one takes the full width rather than leaving a hole beside it.
        var size = HeightUnits(players.Count);
        _rect.sizeDelta = new Vector2(Width, size);
        _panels.anchoredPosition = new Vector2(0f, -Header);
        _panels.sizeDelta = new Vector2(Width, size - Header);

        // A lone panel spans the full inner width, 960 − 96 = 864, which is also the width of two
        // panels plus their gap (2 × 420 + 24).
        const float full = Width - 4 * Gap;
        for (var i = 0; i < players.Count; i++)
        {
            var row = i / 2;
            var alone = i == players.Count - 1 && players.Count % 2 == 1;
            // The left column starts 48 units in. The right column starts at 48 + 420 + 24 = 492,
            // ending 48 units short of the right edge.
            var x = alone ? 2 * Gap : i % 2 == 0 ? 2 * Gap : 2 * Gap + PanelWidth + Gap;
            Panel(players[i], new Vector2(x, -row * 294f), alone ? full : PanelWidth);
        }
        UI.UiKit.ApplyGameFont(gameObject);
        UpdateClock();
    }

    private void Panel(BoardPlayer player, Vector2 at, float width)
    {
        var colour = Vivid(player.Colour);
        var panel = UI.UiKit.Rect(_panels, "Player");
        panel.anchorMin = panel.anchorMax = new Vector2(0f, 1f);
        panel.pivot = new Vector2(0f, 1f);
        panel.anchoredPosition = at;
        panel.sizeDelta = new Vector2(width, PanelHeight);

        Fill(Picture(panel, "Glow", GlowSprite, new Color(colour.r, colour.g, colour.b, 0.3f)).rectTransform, -36f);
        Fill(Picture(panel, "Inside", UI.UiKit.RoundedSprite, new Color(0.02f, 0.02f, 0.04f, 0.95f)).rectTransform, 0f);
        Fill(Picture(panel, "Frame", RingSprite, colour).rectTransform, 0f);

        var name = Label(panel, player.Name, 54f, Light(colour, 0.7f), TextAlignmentOptions.MidlineLeft);
        Fit(name, 30f);
        name.overflowMode = TextOverflowModes.Ellipsis;
        Place(name.rectTransform, new Vector2(28f, -14f), new Vector2(width - 56f, 76f));

        // The number gets the left part of the panel; the attempts and the run sit to its right.
        var stats = Mathf.Max(190f, width * 0.42f);
        var made = Label(panel, player.Made.ToString(), 140f, Light(colour, 0.25f), TextAlignmentOptions.Midline);
        Fit(made, 70f);
        Place(made.rectTransform, new Vector2(20f, -92f), new Vector2(stats - 30f, 164f));

        var of = Label(panel, Lang.Get("board.of", ("shots", player.Shots)), 54f,
            Light(colour, 0.6f), TextAlignmentOptions.MidlineLeft);
        Fit(of, 30f);
        Place(of.rectTransform, new Vector2(stats, -90f), new Vector2(width - stats - Gap, 70f));

        // Above five the run is shown as a count, since the five dots below can show no more than
        // five.
        var streak = player.Streak > 5 ? Lang.Get("board.run_count", ("count", player.Streak)) : Lang.Get("board.run");
        var streakLine = Label(panel, streak, 28f,
            new Color(colour.r, colour.g, colour.b, 0.85f), TextAlignmentOptions.MidlineLeft);
        Fit(streakLine, 20f);
        Place(streakLine.rectTransform, new Vector2(stats + 2f, -162f), new Vector2(width - stats - 26f, 36f));

        for (var i = 0; i < 5; i++)
        {
            var lit = i < player.Streak;
            var dot = Picture(panel, "Run", DotSprite, lit ? colour : new Color(colour.r, colour.g, colour.b, 0.25f));
            Place(dot.rectTransform, new Vector2(stats + 4f + i * 40f, -204f), new Vector2(28f, 28f));
        }
    }

    private void Update()
    {
        if (_state == null)
        {
            return;
        }
        var now = Time.time;
        // A final reading keeps the hide time Apply gave it. A running one is hidden once it goes
        // StaleSeconds without a new reading, and Min keeps a hide time already set from moving
        // later.
        if (!_state.Final && now - _receivedAt > StaleSeconds)
        {
            _hideAt = Mathf.Min(_hideAt, now);
        }
        // The board is destroyed only once the fade-out has finished, FadeSeconds after the hide
        // time.
        if (now >= _hideAt + FadeSeconds)
        {
            Hide();
            return;
        }

        UpdateClock();

        // Fading in when it opens and out when it closes.
        var on = Mathf.Clamp01((now - _shownAt) / FadeSeconds);
        // While the hide time is infinite this comes to 1. After the hide time it falls to 0 over
        // FadeSeconds.
        var off = Mathf.Clamp01(1f - (now - _hideAt) / FadeSeconds);

        // A slight flicker and a rare dip, so it reads as a projection.
        var flicker = 0.97f + 0.03f * Mathf.PerlinNoise(now * 4f, 0.3f);
        if (UnityEngine.Random.value < 0.0012f)
        {
            flicker *= 0.8f;
        }
        _group!.alpha = on * off * flicker;

        // One tile is a strip of texels scrolled upward against the height of the screen; the wrap
        // does the rest.
        _scan.uvRect = new Rect(0f, -now * 0.6f, 1f, _rect!.sizeDelta.y / 8f);
    }

    private void LateUpdate()
    {
        if (_state == null)
        {
            return;
        }

        // Looking the way a viewer in front of the backboard looks, turned toward the camera by
        // no more than MaxTurnDegrees, so it is never seen edge on.
        var stuck = -_state.Facing;
        stuck.y = 0f;

        // From the camera to the screen.
        var camera = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        var current = camera != null ? transform.position - camera.transform.position : stuck;
        current.y = 0f;
        // If the facing was flat or zero, the screen simply faces the camera direction.
        if (stuck.sqrMagnitude < 0.001f)
        {
            stuck = current;
        }
        if (stuck.sqrMagnitude > 0.001f && current.sqrMagnitude > 0.001f)
        {
            // A max-magnitude change of 0 keeps the result a unit vector for LookRotation.
            var target = Vector3.RotateTowards(stuck.normalized, current.normalized,
                MaxTurnDegrees * Mathf.Deg2Rad, 0f);
            transform.rotation = Quaternion.LookRotation(target);
        }

        if (_beam == null)
        {
            return;
        }
        var place = BingBongPlace.Find(_state.BingBong);
        // The beam is hidden while the board is nearly faded, so it does not outlast the screen.
        _beam.enabled = place != null && _group!.alpha > 0.05f;
        if (place == null)
        {
            return;
        }
        _beam.SetPosition(0, place.Position + Vector3.up * 0.25f);
        _beam.SetPosition(1, transform.TransformPoint(new Vector3(0f, -_rect!.sizeDelta.y, 0f)));
        var pump = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
        _beam.startColor = new Color(Holo.r, Holo.g, Holo.b, 0.55f * _group!.alpha);
        _beam.endColor = new Color(Holo.r, Holo.g, Holo.b, (0.12f + 0.08f * pump) * _group.alpha);
    }

    private void UpdateClock()
    {
        // A running clock counts on from the last reading. A final one holds the time it was
        // given.
        var seconds = _state!.Final ? _state.Elapsed : _state.Elapsed + (Time.time - _receivedAt);
        // Floored to whole seconds and never negative. 125.7 s shows as 02:05, and minutes are not
        // wrapped at 60.
        var elapsed = Mathf.Max(0, Mathf.FloorToInt(seconds));
        var time = $"{elapsed / 60:00}:{elapsed % 60:00}";
        _clock.text = _state.Final ? Lang.Get("board.final") + " · " + time : time;
    }

    private void OnDestroy()
    {
        if (_beam != null)
        {
            // The beam's material was made for it alone.
            Destroy(_beam.material);
            Destroy(_beam.gameObject);
        }
        // The static is cleared only when it still points at this board, so destroying an old
        // board cannot clear a newer one.
        if (s_board == this)
        {
            s_board = null;
        }
    }

    private static LineRenderer? MakeBeam()
    {
        // Sprites/Default first, UI/Default when that is missing.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader == null)
        {
            Plugin.Verbose("Scoreboard: no shader for the beam.");
            return null;
        }
        var line = new GameObject("Bing Bong AI scoreboard beam").AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.material = new Material(shader);
        line.startWidth = 0.025f;
        line.endWidth = 0.16f;
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private static Color Vivid(int rgb)
    {
        // Reads the int as 0xRRGGBB, and the top byte is ignored.
        var colour = new Color((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);
        Color.RGBToHSV(colour, out var hue, out var saturation, out var value);
        // Saturation is capped and brightness raised so dark or washed-out player colours still
        // glow against the dark glass.
        return Color.HSVToRGB(hue, Mathf.Min(saturation, 0.85f), Mathf.Max(value, 0.9f));
    }

    private static Color Light(Color colour, float amount)
    {
        return Color.Lerp(colour, Color.white, amount);
    }

    /// <summary>
    /// Let the text shrink from its set size down to the smallest given, so a long one stays
    /// inside its box.
    /// </summary>
    private static void Fit(TMP_Text text, float smallest)
    {
        // The size set on creation becomes the upper bound for auto-sizing.
        text.fontSizeMax = text.fontSize;
        text.fontSizeMin = smallest;
        text.enableAutoSizing = true;
    }

    private static TextMeshProUGUI Label(Transform parent, string text, float size, Color colour, TextAlignmentOptions alignment)
    {
        var label = UI.UiKit.Text(parent, text, size, colour, alignment);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        return label;
    }

    private static Image Picture(Transform parent, string name, Sprite sprite, Color colour)
    {
        var image = UI.UiKit.Rect(parent, name).gameObject.AddComponent<Image>();
        image.sprite = sprite;
        // Only the nine-sliced sprites stretch by their borders. A multiplier of 0.5 doubles the
        // drawn border, so the 22-texel corners draw as 44 units.
        var sliced = sprite == UI.UiKit.RoundedSprite || sprite == RingSprite;
        image.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
        if (sliced)
        {
            image.pixelsPerUnitMultiplier = 0.5f;
        }
        image.color = colour;
        image.raycastTarget = false;
        return image;
    }

    private static void Fill(RectTransform rect, float inset)
    {
        UI.UiKit.Stretch(rect);
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    private static void Place(RectTransform rect, Vector2 topLeft, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = topLeft;
        rect.sizeDelta = size;
    }

    private static Texture2D ScanTexture
    {
        get
        {
            if (s_scanTexture != null)
            {
                return s_scanTexture;
            }
            s_scanTexture = new Texture2D(1, 4, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Point,
            };
            s_scanTexture.SetPixels(new[]
            {
                new Color(1f, 1f, 1f, 0.06f), new Color(1f, 1f, 1f, 0), new Color(1f, 1f, 1f, 0), new Color(1f, 1f, 1f, 0),
            });
            s_scanTexture.Apply();
            return s_scanTexture;
        }
    }

    private static Sprite RingSprite
    {
        get
        {
            if (s_ring != null)
            {
                return s_ring;
            }
            const int n = 64;
            var texture = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[n * n];
            for (var y = 0; y < n; y++)
            {
                for (var x = 0; x < n; x++)
                {
                    // Signed distance to a rounded square reaching the edge of the texture; a band
                    // 7 texels wide inside it is lit.
                    var dx = Mathf.Abs(x - (n - 1) / 2f) - 13.5f;
                    var dy = Mathf.Abs(y - (n - 1) / 2f) - 13.5f;
                    var distance = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude +
                                   Mathf.Min(Mathf.Max(dx, dy), 0f) - 18f;
                    var alpha = Mathf.Clamp01(0.5f - distance) - Mathf.Clamp01(0.5f - (distance + 7f));
                    pixels[y * n + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            // The 22-texel border covers the 18-texel corner radius plus some margin, so slicing
            // leaves the rounded corners unstretched.
            return s_ring = Sprite.Create(texture, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(22f, 22f, 22f, 22f));
        }
    }

    /// <summary>
    /// Quadratic falloff from full at the centre to zero at the inscribed circle's edge.
    /// </summary>
    private static Sprite GlowSprite => s_glow ??= Round(64, d => Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d));
    /// <summary>
    /// Solid out to about 1/16 of the radius from the edge, so the dot is crisp rather than
    /// blurred.
    /// </summary>
    private static Sprite DotSprite => s_dot ??= Round(32, d => Mathf.Clamp01((1f - d) * 16f));

    private static Sprite Round(int size, Func<float, float> alpha)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];
        var center = (size - 1) / 2f;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // The distance is normalised so 1 is the edge of the inscribed circle, and the
                // corners go past 1.
                var d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / (size / 2f);
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha(d));
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }
}
