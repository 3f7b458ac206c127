using UnityEngine;

namespace BingBongAI.BingBong;

/// <summary>
/// The half of Bing Bong's speech that keeps up with him: the voice sits where he is, muffled
/// while he is put away, and the subtitles stay over whoever has him.
/// </summary>
internal sealed partial class BingBongSpeech
{
    /// <summary>How long the subtitles take to catch up with a moving scout.</summary>
    private const float EaseSeconds = 0.12f;

    private void Follow()
    {
        float now = Time.time;
        // Looked up again now and then: taken out of a pocket he is a new instance, and a
        // backpack can change hands or be put down.
        if (now >= _nextFind)
        {
            _nextFind = now + FindInterval;
            var place = BingBongPlace.Find(_id);
            if (place != null)
            {
                if (place.Instance != null) Attach(place.Instance);
                if (place.Carrier != null && (place.Spot == BingBongSpot.Hand || place.Spot == BingBongSpot.Pocket))
                    _holder = place.Carrier;
                _wearer = place.Spot == BingBongSpot.Backpack ? place.Carrier : null;
                // Through the cloth of a pocket or a backpack his voice is muffled.
                _muffle.enabled = place.Spot is BingBongSpot.Pocket or BingBongSpot.Backpack or BingBongSpot.GroundBackpack;
            }
        }

        // Who has him now: the wearer of his backpack, the scout holding his instance, the one
        // whose pocket he is in; nobody while his instance lies free.
        bool loaded = _action != null && _action.isActiveAndEnabled;
        Item item = loaded ? _action.item : null;
        Character scout = _wearer != null ? _wearer : item == null ? _holder : item.holderCharacter;

        // The voice comes from him: his own instance while it is loaded, else whoever carries him.
        if (loaded) transform.position = _action.transform.position;
        else if (scout != null) transform.position = scout.Center;

        if (_subtitles == null) return;
        if (!_shown)
        {
            // Shown again, the subtitles start where they belong rather than gliding in.
            _eases = false;
            return;
        }
        var camera = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        Vector3 target = scout != null ? ByScout(scout, camera) : transform.position + Vector3.up * 0.45f;
        // Fixed on the local scout's screen they are held still; elsewhere they glide after him.
        if (_eases && (scout == null || !scout.IsLocal))
        {
            _eased = Vector3.SmoothDamp(_eased, target, ref _easing, EaseSeconds);
        }
        else
        {
            _eased = target;
            _easing = Vector3.zero;
        }
        _eases = true;

        _subtitles.gameObject.SetActive(true);
        _subtitles.text = _text;
        _subtitles.alpha = _alpha;
        _subtitles.transform.position = _eased;
        if (camera != null) _subtitles.transform.rotation = camera.transform.rotation;
        // The game's curve sizes them by their distance; the template's parent scale is put back,
        // as the copy has no such parent.
        float distance = camera != null ? Vector3.Distance(camera.transform.position, _eased) : 0f;
        _subtitles.transform.localScale = Vector3.one * ((_scaleCurve != null ? _scaleCurve.Evaluate(distance) : 1f) * _subtitleScale);
        LogLayoutOnce(_subtitles);
    }
}
